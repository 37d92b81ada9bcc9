/*
 * Models a normal pulse experiment. In potentiostat mode the levels are E1 (base), E2 (step) and
 * E3 (final); in galvanostat mode they are I1, I2 and I3. Each pulse is held for T2 and followed
 * by a rest of T3. Property setters validate input and then call UpdateParameters, which derives
 * the step count, snaps the final level to a whole number of steps and recomputes the duration.
 * Run checks the parameters, sends one batched three-point pulse setup, streams data and always
 * sends the stop commands. VirtualRun produces simulated samples instead. Both constructors end in
 * CommonInit, which registers the plotted observables and applies the current feedback mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Runtime.Serialization;
using NORRELIXInstrumentPool;
using ECUtilLib;
using System.Windows.Forms;

namespace DorviDor
{
    /// <summary>
    /// Serialization saves exactly the keys listed in GetObjectData, and the protected constructor
    /// reads the same keys back, so a new field needs an entry in both.
    /// </summary>
    [Serializable()]
    public class ECNormalPulse : ECBuiltinExpt, IPulse, IDataErrorInfo
    {
        #region member fields
        private LabObservable _G1;
        private LabObservable _G2;
        private LabObservable _G3;
        private EdgeVoltageSubtractionFilter filter;

        /// <summary>
        /// Ts is bounded by T2 through the Ts and T2 setters, and the serialization constructor
        /// falls back to this same 10 ms value.
        /// </summary>
        private TimeObservable _Ts = new TimeObservable(10, TimeUnits.msec);
        private TimeObservable _T2 = new TimeObservable(200, TimeUnits.msec);
        private TimeObservable _T3 = new TimeObservable(200, TimeUnits.msec);

        private VoltageObservable _E1 = new VoltageObservable(0, VoltageUnits.V);  //0
        private CurrentObservable _I1 = new CurrentObservable(0.010, CurrentUnits.A); //10mA
        private VoltageObservable _E2 = new VoltageObservable(100, VoltageUnits.mV); //100 mV, step potential
        private CurrentObservable _I2 = new CurrentObservable(0.010, CurrentUnits.A); // 10 mA
        private VoltageObservable _E3 = new VoltageObservable(800, VoltageUnits.mV);   //800 mV
        private CurrentObservable _I3 = new CurrentObservable(0.080, CurrentUnits.A); //80 mA
        /// <summary>
        /// UpdateParameters overwrites this whenever the start, step and final values agree in
        /// sign. It then drives the total time in GetTotalStepTime and the PLIMIT value sent to the
        /// instrument.
        /// </summary>
        private UInt32 _nsteps = 8; //final number of steps = _nsteps + 1
        #endregion

        #region IDataErrorInfo Members
        /// <summary>
        /// A null object-level error means the grid shows only per-property errors, which come from
        /// the indexer below.
        /// </summary>
        string IDataErrorInfo.Error
        {
            get { return null; }
        }
        /// <summary>
        /// Returns the message from CheckParameterValidity for I1, I2, I3 and the three E columns,
        /// or null when the check passes or the column is any other name. The E columns pass null
        /// as the value because the potential check reads only the stored fields.
        /// </summary>
        string IDataErrorInfo.this[string columnName]
        {
            get
            {
                string str = string.Empty;
                if (columnName == "I1")
                    if (!CheckParameterValidity(I1, "I1", out str))
                        return str;
                if (columnName == "I2")
                    if (!CheckParameterValidity(I2, "I2", out str))
                        return str;
                if (columnName == "I3")
                    if (!CheckParameterValidity(I3, "I3", out str))
                        return str;
                if (columnName == "E1" || columnName == "E2" || columnName == "E3")
                    if (!CheckParameterValidity(null, columnName, out str))
                        return str;

                return null;
            }
        }
        public LabObservable GetTs()
        {
            return _Ts;
        }
        /// <summary>
        /// Uses the raw Value of the step. Its sign is the same in any unit, so a 100 mV step gives
        /// eFalling, and a zero or negative step gives eRising.
        /// </summary>
        public EdgesType GetEdgeType()
        {
            if (E2.Value > 0)
                return EdgesType.eFalling;
            else
                return EdgesType.eRising;
        }
        #endregion

        #region constructors
        /// <summary>
        /// CommonInit must run after the title is set. It registers the observables and, through
        /// UpdateFeedbackMode, computes the step count and duration from the field defaults.
        /// </summary>
        public ECNormalPulse()
        {
            _title = "Normal Pulse Experiment";
            CommonInit();
        }

        protected ECNormalPulse(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // The fields are restored by the same keys written in GetObjectData. The step count
            // is not among them: CommonInit recomputes it through UpdateParameters. A file saved
            // without Ts loads with its 10 ms default.
            this._T2 = (TimeObservable)info.GetValue("T2", typeof(TimeObservable));
            this._T3 = (TimeObservable)info.GetValue("T3", typeof(TimeObservable));

            this._E1 = (VoltageObservable)info.GetValue("E1", typeof(VoltageObservable));
            this._E2 = (VoltageObservable)info.GetValue("E2", typeof(VoltageObservable));
            this._E3 = (VoltageObservable)info.GetValue("E3", typeof(VoltageObservable));

            this._I1 = (CurrentObservable)info.GetValue("I1", typeof(CurrentObservable));
            this._I2 = (CurrentObservable)info.GetValue("I2", typeof(CurrentObservable));
            this._I3 = (CurrentObservable)info.GetValue("I3", typeof(CurrentObservable));
            try
            {
                this._Ts = (TimeObservable)info.GetValue("Ts", typeof(TimeObservable));
            }
            catch (SerializationException)
            {
                this._Ts = new TimeObservable(10, TimeUnits.msec);
            }

            CommonInit();
        }

        #endregion

        #region public methods
        /// <summary>
        /// For a current name, the value passed in is range-checked first. The sign test that
        /// follows reads the stored fields, so it judges the current combination rather than the
        /// candidate value. Potential names get only the sign test, because their ranges are
        /// enforced in the setters through SetVoltageLimits.
        /// </summary>
        public override bool CheckParameterValidity(object param, string paramName, out string str)
        {
            str = string.Empty;

            if (paramName == "I1")
            {
                if (!InstrumentSettings.CheckCurrentRange(param as CurrentObservable))
                {
                    str = paramName + " is not in the current range";
                    return false;
                }
                //positive
                double dvalue1 = Math.Sign(_I3.getValue(CurrentUnits.mA) - I1.getValue(CurrentUnits.mA));
                double dvalue2 = Math.Sign(_I2.getValue(CurrentUnits.mA));
                if (dvalue1 != dvalue2)
                {
                    str = "mutually exclusive parameters: I1,I2,I3";
                    return false;
                }
                return true;
            }
            if (paramName == "I2")
            {
                if (!InstrumentSettings.CheckCurrentRange(param as CurrentObservable))
                {
                    str = paramName + " is not in the current range";
                    return false;
                }

                double dvalue1 = Math.Sign(_I3.getValue(CurrentUnits.mA) - I1.getValue(CurrentUnits.mA));
                double dvalue2 = Math.Sign(_I2.getValue(CurrentUnits.mA));
                if (dvalue1 != dvalue2)
                {
                    str = "mutually exclusive parameters: I1,I2,I3";
                    return false;
                }
                return true;
            }
            if (paramName == "I3")
            {
                if (!InstrumentSettings.CheckCurrentRange(param as CurrentObservable))
                {
                    str = paramName + " is not in the current range";
                    return false;
                }
                //positive
                double dvalue1 = Math.Sign(_I3.getValue(CurrentUnits.mA) - I1.getValue(CurrentUnits.mA));
                double dvalue2 = Math.Sign(_I2.getValue(CurrentUnits.mA));
                if (dvalue1 != dvalue2)
                {
                    str = "mutually exclusive parameters: I1,I2,I3";
                    return false;
                }

                return true;
            }
            if (paramName == "E1" || paramName == "E2" || paramName == "E3")
            {
                // Defaults: E3 − E1 = 800 mV and E2 = 100 mV, so both signs are 1 and the result
                // is valid. E3 = −800 mV with a positive step gives −1 against 1, which is
                // rejected.
                double dvalue1 = Math.Sign(_E3.getValue(VoltageUnits.mV) - E1.getValue(VoltageUnits.mV));
                double dvalue2 = Math.Sign(_E2.getValue(VoltageUnits.mV));
                if (dvalue1 != dvalue2)
                {
                    str = "mutually exclusive parameters: E1,E2,E3";
                    return false;
                }
                return true;
            }
            // An unrecognised name is reported invalid with an empty message.
            return false;
        }

        /// <summary>
        /// In potentiostat mode one E check is enough, because the E branch is identical for all
        /// three names. In galvanostat mode every current is checked, and each failure adds one
        /// line to the message. Any other mode reports valid.
        /// </summary>
        public override bool CheckParametersValidity(out string param)
        {
            bool ret = true;
            param = string.Empty;
            string str = string.Empty;
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
            {
                if (!CheckParameterValidity(E1, "E1", out str))
                {
                    ret = false;
                    param += str + "\n";
                }
                return ret;
            }
            else if(InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode)
            {
                if (!CheckParameterValidity(I1, "I1", out str))
                {
                    ret = false;
                    param += str + "\n";
                }

                if (!CheckParameterValidity(I2, "I2", out str))
                {
                    ret = false;
                    param += str + "\n";
                }

                if (!CheckParameterValidity(I3, "I3", out str))
                {
                    ret = false;
                    param += str + "\n";
                }
                return ret;
            }

            return ret;
        }

        /// <summary>
        /// The base initialisation runs first. Four observables are then registered: a calculated
        /// potential, a calculated current, a sampled potential and a sampled current. Finally the
        /// feedback mode is applied, which also recomputes the step count and duration.
        /// </summary>
        protected override void CommonInit()
        {
            base.CommonInit();


            CalculatedFormObservableInfo calculatedPotential =
                new CalculatedFormObservableInfo(
                    ObservableState.UserSelectable,
                    ObservableTag.CALC_E,
                    ObservableType.Voltage,
                    VoltageUnits.mV,
                    typeof(Double),
                    AxisType.P_AXIS,
                    ObservableInfoType.Calculated,
                    "Calculated Potential", true,true);
            base.RegisterObservable(calculatedPotential);

            CalculatedFormObservableInfo calculatedCurrent =
                new CalculatedFormObservableInfo(
                    ObservableState.UserSelectable,
                    ObservableTag.CALC_I,
                    ObservableType.Current,
                    CurrentUnits.mA,
                    typeof(Double),
                    AxisType.P_AXIS,
                    ObservableInfoType.Calculated,
                    "Calculated Current", true, true);
            base.RegisterObservable(calculatedCurrent);

            SampledNormalPulseObservableInfo sampledPotential =
                new SampledNormalPulseObservableInfo(
                    ObservableState.UserSelectable,
                    ObservableTag.E_SAMPLED,
                    ObservableTag.E,
                    ObservableType.Voltage,
                    VoltageUnits.mV,
                    typeof(Double),
                    AxisType.P_AXIS,
                    ObservableInfoType.Sampled,
                    "", true, true);
            // The sampled current below also uses E as its edge source, so both sampled forms are
            // cut at potential edges.
            sampledPotential.EdgeObservableTag = ObservableTag.E;
            base.RegisterObservable(sampledPotential);

            SampledNormalPulseObservableInfo sampledCurrent =
                new SampledNormalPulseObservableInfo(
                    ObservableState.UserSelectable,
                    ObservableTag.I_SAMPLED,
                    ObservableTag.I,
                    ObservableType.Current,
                    CurrentUnits.mA,
                    typeof(Double),
                    AxisType.P_AXIS,
                    ObservableInfoType.Sampled,
                    "", true, true);
            sampledCurrent.EdgeObservableTag = ObservableTag.E;
            base.RegisterObservable(sampledCurrent);
            
            _shortName = "np";

            this.UpdateFeedbackMode(_instrumentSettings.ControlLoopSettings.feedbacktype);
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("T2", _T2);
            info.AddValue("T3", _T3);
            info.AddValue("E1", _E1);
            info.AddValue("E2", _E2);
            info.AddValue("E3", _E3);
            info.AddValue("I1", _I1);
            info.AddValue("I2", _I2);
            info.AddValue("I3", _I3);
            info.AddValue("Ts", _Ts);
        }

        public override string ToString()
        {
            return "Normal Pulse";
        }
        /// <summary>
        /// Galvanostat mode shows only I1 to I3 and potentiostat mode shows only E1 to E3; any
        /// other mode hides all six. UpdateParameters runs last so the step count follows the new
        /// mode.
        /// </summary>
        public override void UpdateFeedbackMode(eFeedbackType feedbackType)
        {
            AttributeHelper.SetBrowsable(this,"I1",(feedbackType == eFeedbackType.eGalvanostatMode));
            AttributeHelper.SetBrowsable(this,"I2",(feedbackType == eFeedbackType.eGalvanostatMode));
            AttributeHelper.SetBrowsable(this,"I3", (feedbackType == eFeedbackType.eGalvanostatMode));
            AttributeHelper.SetBrowsable(this,"E1",(feedbackType == eFeedbackType.ePotentiostatMode));
            AttributeHelper.SetBrowsable(this,"E2",(feedbackType == eFeedbackType.ePotentiostatMode));
            AttributeHelper.SetBrowsable(this,"E3",(feedbackType == eFeedbackType.ePotentiostatMode));
            base.UpdateFeedbackMode(feedbackType);
            this.UpdateParameters();
        }
        #endregion

        #region public properties
        /// <summary>
        /// In either feedback mode, UpdateParameters recomputes _nsteps from the levels. A value
        /// assigned here therefore survives only when the sign check fails or the mode is neither
        /// potentiostat nor galvanostat.
        /// </summary>
        [ReadOnly(true)]
        [RefreshProperties(RefreshProperties.All)]
        [System.ComponentModel.Category("EC Parameters")]
        [System.ComponentModel.Description("The number of steps to perform.")]
        public UInt32 Steps
        {
            get { return _nsteps; }
            set
            {
                if (value >= 0)
                {
                    _nsteps = value;
                    UpdateParameters();
                }
            }
        }

        [RefreshProperties(RefreshProperties.All)]
        [DisplayName("Ts Interval")]
        [System.ComponentModel.Category("EC Parameters")]
        [System.ComponentModel.Description("Ts interval")]
        public TimeObservable Ts
        {
            get { return _Ts; }
            set
            {
                // Ts is kept at or below T2. A larger value takes a copy of T2, so the two
                // properties never share one object.
                if (value.getValue(TimeUnits.usec) > _T2.getValue(TimeUnits.usec))
                {
                    _Ts = (TimeObservable)T2.Clone();
                }
                else if (value.Value < 0)
                {
                    // A negative value is not stored; the existing Ts object is zeroed in place
                    // and keeps its unit.
                    _Ts.Value = 0;
                }
                else
                    _Ts = value;
                UpdateParameters();
            }
        }

        [DisplayName("T2 Interval")]
        [System.ComponentModel.Description("T2 interval")]
        [System.ComponentModel.Category("EC Parameters")]
        [RefreshProperties(RefreshProperties.All)]
        public TimeObservable T2
        {
            get { return _T2; }
            set
            {
                // If the new T2 is shorter than Ts, Ts is routed through its own setter with a
                // copy. For example, Ts = 10 ms with a new T2 of 5 ms leaves Ts as a separate 5 ms
                // object. In that case UpdateParameters runs twice.
                _T2 = value;
                //if Ts > T2, then set Ts = T2
                if (_Ts.getValue(TimeUnits.usec) > _T2.getValue(TimeUnits.usec))
                {
                    Ts = (TimeObservable)T2.Clone();
                }
                UpdateParameters();
            }
        }

        [System.ComponentModel.Description("T3 Interval")]
        [DisplayName("T3 Interval")]
        [System.ComponentModel.Category("EC Parameters")]
        [RefreshProperties(RefreshProperties.All)]
        public TimeObservable T3
        {
            get { return _T3; }
            set
            {
                // T3 has no bound against the other times; it only feeds the period T2 + T3 and
                // the rest hold time.
                _T3 = value;
                UpdateParameters();
            }
        }

        [System.ComponentModel.Category("EC Parameters")]
        [DisplayName("E1 Potential")]
        [RefreshProperties(RefreshProperties.All)]
        [System.ComponentModel.Description("E1 Potential")]
        [Browsable(true)]
        public VoltageObservable E1
        {
            get { return _E1; }
            set
            {
                // _E1 is never assigned here. The stored object changes only through what
                // SetVoltageLimits does with its second argument, and the message reports E1 as it
                // stands after that call.
                if (!InstrumentSettings.SetVoltageLimits(value, E1))
                {
                    string str = value.ToString() + " is out of voltage ranges.  Automatically limited it to " + E1.ToString();
                    Utils.Message(str);
                }

                UpdateParameters();
            }
        }
        [Browsable(true)]
        [System.ComponentModel.Description("E2 Potential")]
        [System.ComponentModel.Category("EC Parameters")]
        [DisplayName("E2 Potential")]
        public VoltageObservable E2
        {
            get { return _E2; }
            set
            {
                // A zero step is refused before SetVoltageLimits is called, so the stored E2 keeps
                // its previous value. UpdateParameters still runs.
                if (value.Value == 0.0)
                {
                    Utils.Message("Step size cannot be zero!");
                }
                else if (!InstrumentSettings.SetVoltageLimits(value, E2))
                {
                    string str = value.ToString() + " is out of voltage ranges.  Automatically limited it to " + E2.ToString();
                    Utils.Message(str);
                }

                UpdateParameters();
            }
        }
        [System.ComponentModel.Description("E3 Potential")]
        [Browsable(true)]
        [DisplayName("E3 Potential")]
        [System.ComponentModel.Category("EC Parameters")]
        public VoltageObservable E3
        {
            get { return _E3; }
            set
            {
                // Handled in the same way as E1. Note that UpdateParameters may then move E3
                // again, snapping it to a whole number of steps from E1.
                if (!InstrumentSettings.SetVoltageLimits(value, E3))
                {
                    string str = value.ToString() + " is out of voltage ranges.  Automatically limited it to " + E3.ToString();
                    Utils.Message(str);
                }

                UpdateParameters();
            }
        }
        [DisplayName("I1 Current")]
        [Browsable(false)]
        [RefreshProperties(RefreshProperties.All)]
        [System.ComponentModel.Description("I1 Current")]
        [System.ComponentModel.Category("EC Parameters")]
        public CurrentObservable I1
        {
            get { return _I1; }
            set
            {
                // An out-of-range value is reported and dropped. The old I1 stays in place and
                // nothing is recomputed.
                bool ret = InstrumentSettings.CheckCurrentRange(value);
                if (ret)
                {
                    _I1 = value;
                    UpdateParameters();
                }
                else
                {
                    string str = value.Value.ToString() + value.Unit.ToString() + " is not in the current range";
                    Utils.Message(str);
                }
            }
        }
        [System.ComponentModel.Description("I2 Current")]
        [Browsable(false)]
        [System.ComponentModel.Category("EC Parameters")]
        [DisplayName("I2 Current")]
        public CurrentObservable I2
        {
            get { return _I2; }
            set
            {
                bool ret = InstrumentSettings.CheckCurrentRange(value);
                if (ret)
                {
                    // A zero step is refused after the range check, leaving the old I2 in place,
                    // and UpdateParameters still runs.
                    if (value.Value == 0.0)
                    {
                        Utils.Message("Step size cannot be zero!");
                    }
                    else
                    {
                        _I2 = value;
                    }
                    UpdateParameters();
                }
                else
                {
                    string str = value.Value.ToString() + value.Unit.ToString() + " is not in the current range";
                    Utils.Message(str);
                }
            }
        }
        [System.ComponentModel.Category("EC Parameters")]
        [System.ComponentModel.Description("I3 Current")]
        [Browsable(false)]
        [DisplayName("I3 Current")]
        public CurrentObservable I3
        {
            get { return _I3; }
            set
            {
                bool ret = InstrumentSettings.CheckCurrentRange(value);
                if (ret)
                {
                    // The new I3 may be snapped by UpdateParameters to E1-style whole steps, that
                    // is, I1 plus a whole number of I2 steps.
                    _I3 = value;
                    UpdateParameters();
                }
                else
                {
                    string str = value.Value.ToString() + value.Unit.ToString() + " is not in the current range";
                    Utils.Message(str);
                }
            }
        }
        [Category("General")]
        [Description("The title of the current experiment.")]
        public override string Title
        {
            get
            {
                return _title;
            }
            set
            {
                _title = value;
                // Notifies the parent control so the new title is displayed.
                UpdateParentControl(this);
            }
        }
        
        #endregion
       

        #region protected execution methods
        /// <summary>
        /// When the start, step and final values disagree in sign, the duration is zeroed and the
        /// method returns before base.UpdateParameters runs. Otherwise the step count is rounded to
        /// the nearest whole number. For example, E1 = 0, E2 = 100 mV and E3 = 750 mV give
        /// (750/100) + 0.5 = 8 steps, so E3 is snapped to 800 mV; E3 = 740 mV gives 7.9, truncated
        /// to 7, so E3 becomes 700 mV.
        /// </summary>
        protected override void UpdateParameters()
        {
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
            {
                double dvalue = Math.Sign(this._E3.getValue(VoltageUnits.mV) - this._E1.getValue(VoltageUnits.mV));
                if (dvalue != Math.Sign(this._E2.getValue(VoltageUnits.mV)))
                {
                    _duration.Value = 0;
                    return;
                }
                // The unit is saved first because the snapped value is written in mV. It is then
                // converted back, so E3 keeps the unit the user chose.
                LabUnits lu = _E3.Unit;
                _nsteps = (UInt32)((_E3.getValue(VoltageUnits.mV) - _E1.getValue(VoltageUnits.mV)) / _E2.getValue(VoltageUnits.mV) + 0.5);
                _E3.Value = _E1.getValue(VoltageUnits.mV) + _E2.getValue(VoltageUnits.mV) * _nsteps;
                _E3.Unit = VoltageUnits.mV;
                _E3.ConvertTo(lu);
                
            }
            else if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode)
            {

                //if step amplitude is zero
                double dvalue = Math.Sign(_I3.getValue(CurrentUnits.mA) - I1.getValue(CurrentUnits.mA));
                if (dvalue != Math.Sign(_I2.getValue(CurrentUnits.mA)))
                {
                    _duration.Value = 0;
                    return;
                }
                // Same rounding as above in mA. For example, I1 = 10, I2 = 10 and I3 = 85 give 7.5
                // + 0.5 = 8 steps, so I3 is snapped to 90 mA.
                LabUnits unit = _I3.Unit;
                _nsteps = (UInt32)((_I3.getValue(CurrentUnits.mA) - _I1.getValue(CurrentUnits.mA)) / _I2.getValue(CurrentUnits.mA) + 0.5);
                _I3.Value = _I1.getValue(CurrentUnits.mA) + _I2.getValue(CurrentUnits.mA) * _nsteps;
                _I3.Unit = CurrentUnits.mA;
                _I3.ConvertTo(unit);

            }
            //update Duration
            _duration = GetTotalStepTime();
            //update the total time
            base.UpdateParameters();
        }

        /// <summary>
        /// Total time = (T2 + T3) × steps + settle, in ms. With the defaults, that is 400 ms × 8 =
        /// 3200 ms plus the settle time.
        /// </summary>
        public override TimeObservable GetTotalStepTime()
        {
            double timePerStep = this._T2.getValue(TimeUnits.msec) + this._T3.getValue(TimeUnits.msec); ;
            return new TimeObservable(timePerStep * _nsteps + this._settle.getValue(TimeUnits.msec), TimeUnits.msec);
        }

        /// <summary>
        /// All setup commands are concatenated and sent in one batch. The pulse is then initialised
        /// and the base start runs. PSTART goes last as a separate command with a 3000 timeout, so
        /// the waveform is fully defined before it starts.
        /// </summary>
        protected override void SendStartExptCommand(LabInstrument instrument)
        {
            if (instrument == null)
                return;

            ComLink lnk = instrument.ActiveLink;

            StringBuilder sb = new StringBuilder();

            // The range sent is currentRangeIndex + 1.
            sb.Append(RemoteCommands.IRANGE((UInt16)(InstrumentSettings.currentRangeIndex + 1)));

            sb.Append("CEENAB 0");//ceenab turn off control loop
            sb.Append(RemoteCommands.DELIMITER);

            sb.Append("PLINIT"); //stops pulse checksum generation
            sb.Append(RemoteCommands.DELIMITER);

            sb.Append("PLSTOP"); //PLSTOP can be used to stop pulse checksum generation.
            sb.Append(RemoteCommands.DELIMITER);

            sb.Append("PPOINT 2");
            sb.Append(RemoteCommands.DELIMITER);

            int nV1 = 0;
            int nV2 = 0;

            // Potentials are sent as whole mV, truncated by the int cast, so 100.7 mV becomes 100.
            // Currents are scaled to 2000 counts of GetMaxCurrent, so a current equal to half of
            // it maps to 1000.
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
            {
                nV1 = (int)E1.getValue(VoltageUnits.mV);
                nV2 = (int)E2.getValue(VoltageUnits.mV);
            }
            else
            {
                double cur_max = InstrumentSettings.GetMaxCurrent();
                nV1 = Utils.getRoundValue(I1.getValue(CurrentUnits.mA) * 2000 / cur_max);
                nV2 = Utils.getRoundValue(I2.getValue(CurrentUnits.mA) * 2000 / cur_max);
            }

            //prepare the waveform
            sb.Append(RemoteCommands.PSTEPS(nV2));
            // With 8 steps, PLIMIT receives 7. A count of 1 or 0 is sent unchanged.
            UInt32 limit = _nsteps;
            if (_nsteps > 1)
                limit = _nsteps - 1; //look at the documentation as to why it is - 1
            sb.Append(RemoteCommands.PLIMIT(limit));
            sb.Append(RemoteCommands.DELIMITER);

            // Three points: point 0 is the base level held for the settle time, point 1 is base
            // plus step held for T2, and point 2 returns to base for T3. CalculateVirtualForm
            // reproduces this shape.
            sb.Append(RemoteCommands.PDATAP(0, nV1));
            sb.Append(RemoteCommands.PDATAP(1, nV1 + nV2));
            sb.Append(RemoteCommands.PDATAP(2, nV1));
            // With a single step, every PINCRM entry is all zeros. Otherwise points 1 and 2
            // receive their own increment settings while point 0 keeps zeros.
            if (_nsteps == 1)
            {
                sb.Append("PINCRM 0 0 0 "); //PINCRM rm n  Set the incremental functions of point n of the ramping mode rm.
                sb.Append(RemoteCommands.DELIMITER);
                sb.Append("PINCRM 1 0 0");
                sb.Append(RemoteCommands.DELIMITER);
                sb.Append("PINCRM 2 0 0");
                sb.Append(RemoteCommands.DELIMITER);
            }
            else
            {
                sb.Append("PINCRM 0 0 0 "); //PINCRM rm n  Set the incremental functions of point n of the ramping mode rm.
                sb.Append(RemoteCommands.DELIMITER);
                sb.Append("PINCRM 1 1 0");
                sb.Append(RemoteCommands.DELIMITER);
                sb.Append("PINCRM 2 0 1");
                sb.Append(RemoteCommands.DELIMITER);
            }

            // Each hold is the time in microseconds divided by 4 and truncated. For example, a T2
            // of 200 ms (200000 µs) is sent as 50000.
            sb.Append(RemoteCommands.PHOLDT(0,(UInt32)( _settle.getValue(TimeUnits.usec) / 4)));
            sb.Append(RemoteCommands.PHOLDT(1, (UInt32)(_T2.getValue(TimeUnits.usec)/4)));
            sb.Append(RemoteCommands.PHOLDT(2,(UInt32)( _T3.getValue(TimeUnits.usec)/4)));
            sb.Append("PLENDM 1");
            sb.Append(RemoteCommands.TERMINATOR);
            SendAll(instrument, sb.ToString(),true);

            //b. Start running the pulse train
            RunPulseInit(instrument);

            //c. Execute StartCommand
            base.SendStartExptCommand(instrument);

            sb.Clear();
            sb.Append(RemoteCommands.PSTART + " 0");
            sb.Append(RemoteCommands.TERMINATOR);
            instrument.RunCommand(sb.ToString(), false, 0, 3000);
        }

        /// <summary>
        /// Run calls this from a finally block, so PLINIT is sent even when the start or data
        /// collection throws.
        /// </summary>
        protected override void SendStopExptCommand(LabInstrument instrument)
        {
            instrument.RunCommand(RemoteCommands.PLINIT, false, 0, 3000);
            //Execute StopCommand

            base.SendStopExptCommand(instrument);
        }
        /// <summary>
        /// No preprocessing is needed; raw points go straight to the base Processing.
        /// </summary>
        protected override void Preprocessing()
        {

        }
        protected override void Processing(LabDataBlob blob, LabDataPoint point)
        {

            base.Processing(blob, point);
        }
        /// <summary>
        /// The first ECInstrument in the list is used. A missing instrument or link returns
        /// silently, and invalid parameters show a message and return before base.Run. Stored data
        /// is cleared only after base.Run. Any exception is shown in a message box and not
        /// rethrown.
        /// </summary>
        protected override void Run(List<LabInstrument> instrumentList, LabControl parentCtl, BackgroundWorker worker)
        {
            try
            {
                //Send the command to ECControl to setup the Real-Time
                //a) Send the pulse info that we want out of its pulse output
                ECInstrument inst = null;
                foreach (ILabInstrument item in instrumentList)
                {
                    if (item is ECInstrument)
                    {
                        inst = (ECInstrument)item;
                        break;
                    }
                }

                if (inst == null)
                    return;

                ComLink lnk = inst.ActiveLink;
                if (lnk == null)
                    return;

                string strParam = string.Empty;
                if (!CheckParametersValidity(out strParam))
                {
                    Utils.Message(strParam);
                    return;
                }

                base.Run(instrumentList, parentCtl, worker);
                ClearData(); // delete all stored data.
                             //get the total time
                TimeObservable dTotalTime = GetTotalStepTime();

                // A copy of the elapsed time is taken so that later changes to _elapsedTime do not
                // alter the start time handed to CommonDataProcessing.
                TimeObservable metaTime = _elapsedTime.Clone() as TimeObservable;

                //Set burst mode to true
                if (this.BurstMode)
                    dTotalTime = _duration;

                // In burst mode the total time comes from _duration. The instrument runs in burst
                // mode only when this experiment is in burst mode and _bClippedTime is set.
                inst.BurstMode = this.BurstMode;
                if (_bClippedTime == false)
                    inst.BurstMode = false;

                try
                {
                    //Execute Start Command.
                    SendStartExptCommand(inst);


                    CommonDataProcessing(inst, metaTime, dTotalTime, worker, WaveType.ePulse);
                }
                finally
                {
                    //Execute StopCommand
                    SendStopExptCommand(inst);
                }

            }
            catch(Exception ex)
            {
                Utils.Message(ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Simulates a run without hardware. It does not validate parameters or call base.Run. The
        /// generator is always fed E1 and E2, even in galvanostat mode. Each loop pass stores a
        /// voltage, a current and a time into _dataNew and reports one blob for display. The
        /// do-while runs at least once, even when the total time is zero, and a cancellation
        /// request ends it at the top of a pass.
        /// </summary>
        public override void VirtualRun(ECVirtualLink virtLink, List<LabInstrument> instrumentList, LabControl parentCtl, BackgroundWorker worker)
        {

            ECInstrument inst = null;
            //Send the command to ECControl to setup the Real-Time
            //a) Send the pulse info that we want out of its pulse output
            foreach (ILabInstrument item in instrumentList)
            {
                if (item is ECInstrument)
                {
                    inst = (ECInstrument)item;
                    break;
                }
            }

            if (inst == null)
                return;

            ClearData(); // delete all stored data.
                         //get the total time
            TimeObservable dTotalTime = GetTotalStepTime();

            TimeObservable metaTime = _elapsedTime.Clone() as TimeObservable;


            #region old
            NormalPulseGenerator wave = new NormalPulseGenerator();
            wave.Duration = this.Duration;
            wave.E1 = E1;
            wave.E2 = E2;
            wave.T1 = this._settle;
            wave.T2 = this._T2;
            wave.T3 = this._T3;
            wave.SamplingRate = this.SamplingRate.Value;

            double humanSamplingRate = this.SamplingRate.Value;
            TimeObservable SamplingRate = new TimeObservable(humanSamplingRate, TimeUnits.msec);

            _elapsedTime.Value = 0;

            // The simulated current is the voltage divided by 1000, so 0.8 V becomes 0.0008 A.
            double currentRange = 1000;
            double noiseAmp = 1; // max (.01% of full scale optimal range value)
            wave.NoiseAmplitude = noiseAmp;
            do
            {
                if (worker.CancellationPending)
                    return;

                double doubleValue = wave.getValue(_elapsedTime.Value, _elapsedTime.Unit);
                double currentValue = 0;
                if (currentRange > 0)
                {
                    currentValue = doubleValue / currentRange;
                }

                VoltageObservable data_v_s = new VoltageObservable(doubleValue, VoltageUnits.V);
                CurrentObservable data_i_s = new CurrentObservable(currentValue, CurrentUnits.A);

                _dataNew.StoreObservable(data_v_s);
                _dataNew.StoreObservable(data_i_s);
                _dataNew.StoreObservable(_elapsedTime.Clone() as TimeObservable);

                _elapsedTime.Add(SamplingRate);
                // Progress is elapsed time over total time, capped at 100, and a zero total counts
                // as 100. For example, 1600 ms of 3200 ms gives 50.
                int percentage = Utils.DoubleEqual(0, dTotalTime.getValue(TimeUnits.msec)) ? 100 : (int)(_elapsedTime.getValue(TimeUnits.msec) * 100.0 / dTotalTime.getValue(TimeUnits.msec));
                if (percentage > 100)
                    percentage = 100;
                LabDataBlob[] blobs = new LabDataBlob[1];
                TimeObservable ti = new TimeObservable(ObservableTag.T, _elapsedTime.Value, TimeUnits.msec);
                VoltageObservable discoverVoltage = new VoltageObservable(ObservableTag.E, doubleValue, VoltageUnits.V);
                CurrentObservable discoverCurrent = new CurrentObservable(ObservableTag.I, currentValue, CurrentUnits.A);
                inst.setDisplayObservable("I", discoverCurrent);
                inst.setDisplayObservable("V", discoverVoltage);


                blobs[0] = new LabDataBlob();
                blobs[0].AddObservable(ti);
                blobs[0].AddObservable(discoverVoltage);
                blobs[0].AddObservable(discoverCurrent);

                worker.ReportProgress(percentage, blobs);

                // Pumps the message queue so the UI stays responsive while the loop runs on this
                // thread.
                Application.DoEvents();
            }
            while (_elapsedTime.getValue(TimeUnits.msec) < dTotalTime.getValue(TimeUnits.msec));
            #endregion
        }
        public List<LabDataBlob> CalcSampledForm(ObservableInfo info)
        {
            return null;
        }
        /// <summary>
        /// Returns the commanded level at time dTime, which is compared against microsecond values.
        /// The result is a new voltage in mV for potentiostat mode, and a current in mA for any
        /// other mode.
        /// </summary>
        public override StandardObservable CalculateVirtualForm(eFeedbackType etype, double dTime)
        {
            StandardObservable obs = null;
            double v1 = 0, v2 = 0;
            LabUnits unit = LabUnits.None;
            if (etype == eFeedbackType.ePotentiostatMode)
            {
                obs = new VoltageObservable();
                v1 = _E1.getValue(VoltageUnits.mV);
                v2 = _E2.getValue(VoltageUnits.mV);
                unit = VoltageUnits.mV;
            }
            else
            {
                obs = new CurrentObservable();
                v1 = _I1.getValue(CurrentUnits.mA);
                v2 = _I2.getValue(CurrentUnits.mA);
                unit = CurrentUnits.mA;
            }
            double ts = _settle.getValue(TimeUnits.usec);
            double t1 = _T2.getValue(TimeUnits.usec);
            double t2 = _T3.getValue(TimeUnits.usec);
            double totalt = t1 + t2;

            obs.Value = v1;
            obs.Unit = unit;

            // The int cast truncates, so each period of length T2 + T3 after the settle time maps
            // to one step index.
            int idx = (int)((dTime - ts) / totalt);
            // The stepped level applies from the start of each period until t1 (the T2 length, for
            // which the instrument holds the pulse) has passed. Past the last step, the level
            // returns to v1.
            if (idx < this._nsteps && dTime >= ts + idx * (totalt) && dTime <= ts + idx * (totalt) + t1)
            {

                // With settle 0, T2 = T3 = 200 ms and dTime = 450000 µs, idx is 1 and the window
                // is 400000 to 600000, so the value is v1 + 2·v2. At 650000 µs, idx is still 1 but
                // the time is past the window, so the value stays v1.
                obs.Value = v1 + (idx+1) * v2;
            }

            return obs;
        }
        #endregion
    }
}
