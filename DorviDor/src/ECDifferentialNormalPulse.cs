/*
 * Holds the settings of a differential normal pulse run and turns them into a pulse program for
 * the instrument. The settings are a potential set E1–E4, a current set I1–I4, timings T2–T4 and a
 * sample interval Ts. The property setters and the serialization constructor all end in
 * UpdateParameters, which derives the step count from the start, increment and end values, snaps
 * the end value onto that grid and recomputes the run duration. CheckParameterValidity, the
 * IDataErrorInfo indexer and CheckParametersValidity all apply the same sign rule. Run validates
 * the parameters, then either hands off to VirtualRun, whose waveform comes from
 * CalculateVirtualForm, or sends the batch from SendStartExptCommand, collects data and sends the
 * stop command even when collection throws.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Windows.Forms;

using NORRELIXInstrumentPool;
using ECUtilLib;

namespace DorviDor
{
    [Serializable]
    public class ECDifferentialNormalPulse : ECBuiltinExpt, IPulse,  IDataErrorInfo
    {
                /// <summary>
                /// Returns the sample interval that the Ts and T2 setters keep from exceeding T2.
                /// </summary>
                public LabObservable GetTs()
        {
            return _Ts;
        }
        /// <summary>
        /// Edge direction follows only the sign of E2: E2 = 100 mV gives rising, while zero or a
        /// negative value gives falling. The current set is not consulted, even in galvanostat
        /// mode.
        /// </summary>
        public EdgesType GetEdgeType()
        {
            if (_E2.Value > 0)
                return EdgesType.eRising;
            else
                return EdgesType.eFalling;
        }
        TimeObservable _Ts = new TimeObservable(10, TimeUnits.msec);

        // current, voltage readings for data collection
        ECDataPoint DataPoint = new ECDataPoint();
        EdgesType eFirstEdge = EdgesType.eUnknown;
        List<ECDataPoint> EdgeList = new List<ECDataPoint>();

        private bool bInitEdgeMarker = false;
        private bool bCurrentEdgeMarker = false;

        /// <summary>
        /// The default timings of 300, 400 and 500 ms give a period of 2 × 1200 = 2400 ms in
        /// GetTotalStepTime and CalculateVirtualForm.
        /// </summary>
        TimeObservable _T2 = new TimeObservable(300, TimeUnits.msec);
        TimeObservable _T3 = new TimeObservable(400, TimeUnits.msec);
        TimeObservable _T4 = new TimeObservable(500, TimeUnits.msec);
        VoltageObservable _E1 = new VoltageObservable(0, VoltageUnits.V);
        CurrentObservable _I1 = new CurrentObservable(0.1, CurrentUnits.A);

        /// <summary>
        /// With the defaults E2 = 100 mV, E3 = 100 mV and E4 = 400 mV, UpdateParameters derives
        /// (400 − 100) / 100 + 0.5 = 3.5, which truncates to 3 steps. The default current set of
        /// 0.1, 0.1 and 0.4 A gives the same count.
        /// </summary>
        VoltageObservable _E2 = new VoltageObservable(100, VoltageUnits.mV);
        CurrentObservable _I2 = new CurrentObservable(0.1, CurrentUnits.A);

        VoltageObservable _E3 = new VoltageObservable(100, VoltageUnits.mV);
        CurrentObservable _I3 = new CurrentObservable(0.1, CurrentUnits.A);

        VoltageObservable _E4 = new VoltageObservable(400, VoltageUnits.mV);
        CurrentObservable _I4 = new CurrentObservable(0.4, CurrentUnits.A);

        private LabObservable _G1;
        private LabObservable _G2;
        private LabObservable _G3;
        private LabObservable _G4;
        /// <summary>
        /// UpdateParameters overwrites this count from E2–E4 or I2–I4 in potentiostat and
        /// galvanostat mode, so the value 4 lasts only until the first recalculation that passes
        /// the sign rule.
        /// </summary>
        uint _nsteps = 4;



        public ECDifferentialNormalPulse()
        {
            _title = "Differential Normal Pulse Experiment";
            CommonInit();
        }

        /// <summary>
        /// Reads the values GetObjectData writes, under the same keys, so a key rename must be made
        /// in both places. Every key except Ts must be present or GetValue throws.
        /// </summary>
        protected ECDifferentialNormalPulse(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            _T2 = (TimeObservable)info.GetValue("T2", typeof(TimeObservable));
            _T3 = (TimeObservable)info.GetValue("T3", typeof(TimeObservable));
            _T4 = (TimeObservable)info.GetValue("T4", typeof(TimeObservable));
            _E1 = (VoltageObservable)info.GetValue("E1", typeof(VoltageObservable));
            _E2 = (VoltageObservable)info.GetValue("E2", typeof(VoltageObservable));
            _E3 = (VoltageObservable)info.GetValue("E3", typeof(VoltageObservable));
            _E4 = (VoltageObservable)info.GetValue("E4", typeof(VoltageObservable));
            _I1 = (CurrentObservable)info.GetValue("I1", typeof(CurrentObservable));
            _I2 = (CurrentObservable)info.GetValue("I2", typeof(CurrentObservable));
            _I3 = (CurrentObservable)info.GetValue("I3", typeof(CurrentObservable));
            _I4 = (CurrentObservable)info.GetValue("I4", typeof(CurrentObservable));
            // A file saved without Ts loads with its 10 ms default.
            try
            {
                _Ts = (TimeObservable)info.GetValue("Ts", typeof(TimeObservable));
            }
            catch (SerializationException)
            {
                _Ts = new TimeObservable(10, TimeUnits.msec);
            }

            // CommonInit runs after the fields are restored because it ends in UpdateParameters,
            // which recomputes the step count and may rewrite E4 or I4 from the loaded values.
            this.CommonInit();

        }

        /// <summary>
        /// Writes the base state first, then each parameter under the key the serialization
        /// constructor reads. Ts is always written, so files saved here carry it.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);

            info.AddValue("T2", _T2);
            info.AddValue("T3", _T3);
            info.AddValue("T4", _T4);
            info.AddValue("E1", _E1);
            info.AddValue("E2", _E2);
            info.AddValue("E3", _E3);
            info.AddValue("E4", _E4);
            info.AddValue("I1", _I1);
            info.AddValue("I2", _I2);
            info.AddValue("I3", _I3);
            info.AddValue("I4", _I4);
            info.AddValue("Ts", _Ts);
        }



        #region IDataErrorInfo Members

        string IDataErrorInfo.Error
        {
            get { return null; }
        }

        /// <summary>
        /// Returns the error text for one named property, or null when it passes or the name is not
        /// checked here. I1–I4 pass their own value, while E2–E4 pass null because the potential
        /// branch of CheckParameterValidity reads only the stored fields.
        /// </summary>
        string IDataErrorInfo.this[string columnName]
        {
            get
            {
                 string e=string.Empty;
                 if (columnName == "I1" && !CheckParameterValidity(I1, "I1", out e))
                 {
                    return e;
                 }
                 else if (columnName == "I2" && !CheckParameterValidity(I2, "I2", out e))
                 {
                     return e;
                 }
                 else if (columnName == "I3" && !CheckParameterValidity(I3, "I3", out e))
                 {
                     return e;
                 }
                 else if (columnName == "I4" && !CheckParameterValidity(I4, "I4", out e))
                 {
                     return e;
                 }
                 else if (columnName == "E2" || columnName == "E3" || columnName == "E4")
                 {
                     if (!CheckParameterValidity(null, columnName, out e))
                     {
                         return e;
                     }
                 }
                 return null;
            }
        }

        /// <summary>
        /// Returns true with an empty message when the named parameter passes. I1 gets only the
        /// instrument current-range check. For I2–I4 the range check uses param, but the sign rule
        /// reads the stored _I2, _I3 and _I4. An unrecognized name returns false with an empty
        /// message.
        /// </summary>
        public override bool CheckParameterValidity(object param, string paramName,out string str)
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
                // Sign rule: end minus start must have the same sign as the increment. I2 = 100
                // mA, I3 = 100 mA and I4 = 400 mA give sign(300) = sign(100) = 1 and pass. I3 =
                // −100 mA fails, and I4 equal to I2 passes only when I3 is zero.
                if (Math.Sign(_I4.getValue(CurrentUnits.mA) - I2.getValue(CurrentUnits.mA)) != Math.Sign(_I3.getValue(CurrentUnits.mA)))
                {
                    str = "mutually exclusive parameters: I2,I3,I4";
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
                if (Math.Sign(_I4.getValue(CurrentUnits.mA) - I2.getValue(CurrentUnits.mA)) != Math.Sign(_I3.getValue(CurrentUnits.mA)))
                {
                    str = "mutually exclusive parameters: I2,I3,I4";
                    return false;
                }
                return true;
            }
            else if (paramName == "I4")
            {
                if (!InstrumentSettings.CheckCurrentRange((CurrentObservable)param))
                {
                    str = paramName + " is not in the current range";
                    return false;
                }
                if (Math.Sign(_I4.getValue(CurrentUnits.mA) - I2.getValue(CurrentUnits.mA)) != Math.Sign(_I3.getValue(CurrentUnits.mA)))
                {
                    str = "mutually exclusive parameters: I2,I3,I4";
                    return false;
                }
                return true;
            }
            else if (paramName == "E2" ||paramName == "E3" || paramName == "E4")
            {
                // The potential set follows the same rule, with no range check. E2 = 100 mV, E3 =
                // −50 mV and E4 = 400 mV fail because sign(300) = 1 differs from sign(−50) = −1.
                if (Math.Sign(_E4.getValue(VoltageUnits.mV) - E2.getValue(VoltageUnits.mV)) != Math.Sign(_E3.getValue(VoltageUnits.mV)))
                {
                    str = "mutually exclusive parameters: E2,E3,E4";
                    return false;
                }
                return true;
            }
            return false;
        }


        /// <summary>
        /// Gathers every failure message into param, one per line. Potentiostat mode checks only
        /// E2, whose check covers the whole E2–E4 sign rule. Galvanostat mode checks I1 to I4 in
        /// turn, and any other feedback mode returns true with an empty message.
        /// </summary>
        public override bool CheckParametersValidity(out string param)
        {
            bool bValidity = true;
            param = string.Empty;
            string str = string.Empty;
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
            {
                if (!CheckParameterValidity(E2, "E2", out str))
                {
                    bValidity = false;
                    param += str + "\n";
                }
                return bValidity;
            }
            else if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode)
            {
                if (!CheckParameterValidity(I1, "I1", out str))
                {
                    bValidity = false;
                    param += str + "\n";
                }
                if (!CheckParameterValidity(I2, "I2", out str))
                {
                    bValidity = false;
                    param += str + "\n";
                }
                if (!CheckParameterValidity(I3, "I3", out str))
                {
                    bValidity = false;
                    param += str + "\n";
                }
                if (!CheckParameterValidity(I4, "I4", out str))
                {
                    bValidity = false;
                    param += str + "\n";
                }
            }
            return bValidity;
        }
        #endregion

        #region Base class overrides

        /// <summary>
        /// Registers the calculated and sampled observables this experiment offers, then applies
        /// the instrument's feedback mode, which also runs UpdateParameters. Both constructors call
        /// this last.
        /// </summary>
        protected override void CommonInit()
        {
            base.CommonInit();
            CalculatedFormObservableInfo potential = new CalculatedFormObservableInfo(ObservableState.UserSelectable, ObservableTag.CALC_E, ObservableType.Voltage, VoltageUnits.V, typeof(double), AxisType.eLinear, ObservableInfoType.Calculated, "Calculated Potential", true, true);
            this.RegisterObservable(potential);
            CalculatedFormObservableInfo current = new CalculatedFormObservableInfo(ObservableState.UserSelectable, ObservableTag.CALC_I, ObservableType.Current, CurrentUnits.A, typeof(double), AxisType.eLinear, ObservableInfoType.Calculated, "Calculated Current", true, true);
            this.RegisterObservable(current);
            // Each of the six sampled observables names its raw source tag, E or I, and all of
            // them set E as their edge tag.
            DNPulseObservableInfo sampledPotential = new DNPulseObservableInfo(ObservableState.UserSelectable, ObservableTag.E_SAMPLED, ObservableTag.E, ObservableType.Voltage, VoltageUnits.V, typeof(double), AxisType.eLinear, ObservableInfoType.Sampled, "", true, true);
            sampledPotential.EdgeObservableTag = ObservableTag.E;
            this.RegisterObservable(sampledPotential);

            DNPulseObservableInfo sampledCurrent = new DNPulseObservableInfo(ObservableState.UserSelectable, ObservableTag.I_SAMPLED, ObservableTag.I, ObservableType.Current, CurrentUnits.A, typeof(double), AxisType.eLinear, ObservableInfoType.Sampled, "", true, true);
            sampledCurrent.EdgeObservableTag = ObservableTag.E;
            this.RegisterObservable(sampledCurrent);

            DNPulseObservableInfo sampledForwardCurrent = new DNPulseObservableInfo(ObservableState.UserSelectable, ObservableTag.I_SAMPLED_FORWARD, ObservableTag.I, ObservableType.Current, CurrentUnits.A, typeof(double), AxisType.eLinear, ObservableInfoType.Sampled, "", true, true);
            sampledForwardCurrent.EdgeObservableTag = ObservableTag.E;
            this.RegisterObservable(sampledForwardCurrent);

            DNPulseObservableInfo sampledReversedCurrent = new DNPulseObservableInfo(ObservableState.UserSelectable, ObservableTag.I_SAMPLED_REVERSED, ObservableTag.I, ObservableType.Current, CurrentUnits.A, typeof(double), AxisType.eLinear, ObservableInfoType.Sampled, "", true, true);
            sampledReversedCurrent.EdgeObservableTag = ObservableTag.E;
            this.RegisterObservable(sampledReversedCurrent);

            DNPulseObservableInfo sampledNormalCurrent = new DNPulseObservableInfo(ObservableState.UserSelectable, ObservableTag.I_SAMPLED_NORMAL, ObservableTag.I, ObservableType.Current, CurrentUnits.A, typeof(double), AxisType.eLinear, ObservableInfoType.Sampled, "", true, true);
            sampledNormalCurrent.EdgeObservableTag = ObservableTag.E;
            this.RegisterObservable(sampledNormalCurrent);

            DNPulseObservableInfo sampledNormalDiffCurrent = new DNPulseObservableInfo(ObservableState.UserSelectable, ObservableTag.I_SAMPLED_NORMAL_DIFF, ObservableTag.I, ObservableType.Current, CurrentUnits.A, typeof(double), AxisType.eLinear, ObservableInfoType.Sampled, "", true, true);
            sampledNormalDiffCurrent.EdgeObservableTag = ObservableTag.E;
            this.RegisterObservable(sampledNormalDiffCurrent);

            _shortName = "dnp";
            // Runs last so that the browsable parameter set and the derived step count match the
            // instrument's mode once the observables are registered.
            this.UpdateFeedbackMode(this._instrumentSettings.ControlLoopSettings.feedbacktype);
        }

        public override string ToString()
        {
            return "Differential  Normal Pulse";
        }

        /// <summary>
        /// Shows only the parameter set the mode drives: I1–I4 in galvanostat mode and E1–E4 in
        /// potentiostat mode. In any other mode both sets are hidden.
        /// </summary>
        public override void UpdateFeedbackMode(eFeedbackType feedbackType)
        {
            AttributeHelper.SetBrowsable(this, "I1",feedbackType == eFeedbackType.eGalvanostatMode);
            AttributeHelper.SetBrowsable(this, "I2",feedbackType == eFeedbackType.eGalvanostatMode);
            AttributeHelper.SetBrowsable(this, "I3",feedbackType == eFeedbackType.eGalvanostatMode);
            AttributeHelper.SetBrowsable(this, "I4",feedbackType == eFeedbackType.eGalvanostatMode);


            AttributeHelper.SetBrowsable(this, "E1",feedbackType == eFeedbackType.ePotentiostatMode);
            AttributeHelper.SetBrowsable(this, "E2",feedbackType == eFeedbackType.ePotentiostatMode);
            AttributeHelper.SetBrowsable(this, "E3",feedbackType == eFeedbackType.ePotentiostatMode);
            AttributeHelper.SetBrowsable(this, "E4",feedbackType == eFeedbackType.ePotentiostatMode);

            base.UpdateFeedbackMode(feedbackType);
            UpdateParameters();
        }

        [Category("EC Parameters")]
        [RefreshProperties(RefreshProperties.All)]
        [Description("Ts interval")]
        [DisplayName("Ts Interval")]
        public TimeObservable Ts
        {
            get { return _Ts; }
            // Values are compared in microseconds, so differing units compare correctly. A value
            // above T2 is replaced by a copy of T2, so T2 = 300 ms with 500 ms gives Ts = 300 ms.
            // A negative value leaves the old object in place and zeros its value, keeping its old
            // unit.
            set
            {
                if (value.getValue(TimeUnits.usec) > _T2.getValue(TimeUnits.usec))
                {
                    _Ts = (TimeObservable)T2.Clone();
                }
                else if (value.Value < 0)
                {
                     _Ts.Value = 0;
                }
                else
                {
                    _Ts = value;
                }
                UpdateParameters();
            }
        }

        [Category("EC Parameters")]
        [DisplayName("T2 Interval")]
        [RefreshProperties(RefreshProperties.All)]
        [Description("Tp Pulse Width")]
        public TimeObservable T2
        {
            get { return _T2; }
            set
            {
                _T2 = value;
                // Shortening T2 below the current Ts goes through the Ts setter, which clamps Ts
                // to a copy of the new T2 and runs UpdateParameters. The call below then runs it a
                // second time.
                if (_Ts.getValue(TimeUnits.usec) > _T2.getValue(TimeUnits.usec))
                {
                    Ts = (TimeObservable)T2.Clone();
                }
                UpdateParameters();
            }
        }

        [Category("EC Parameters")]
        [DisplayName("T3 Interval")]
        [RefreshProperties(RefreshProperties.All)]
        [Description("Time Delay")]
        public TimeObservable T3
        {
            get { return _T3; }
            set
            {
                _T3 = value;
                UpdateParameters();
            }
        }

        [Category("EC Parameters")]
        [DisplayName("T4 Interval")]
        [RefreshProperties(RefreshProperties.All)]
        [Description("Time Delay")]
        public TimeObservable T4
        {
            get { return _T4; }
            set
            {
                _T4 = value;
                UpdateParameters();
            }
        }

        [Category("EC Parameters")]
        [DisplayName("E1 Potential")]
        [RefreshProperties(RefreshProperties.All)]
        [Description("Initial Potential")]
        [Browsable(true)]
        public VoltageObservable E1
        {
            get { return _E1; }
            // The new value is not stored directly here. SetVoltageLimits receives the current E1
            // as its second argument, and on a false result the message reports E1 as it stands
            // after that call. E2, E3 and E4 follow the same pattern.
            set
            {
                if (!InstrumentSettings.SetVoltageLimits(value, E1))
                {
                    string str = value.ToString() + " is out of voltage ranges.  Automatically limited it to " + E1.ToString();
                    Utils.Message(str);
                }
                UpdateParameters();
            }
        }

        [Category("EC Parameters")]
        [DisplayName("I1 Current")]
        [RefreshProperties(RefreshProperties.All)]
        [Description("I1 Current")]
        [Browsable(false)]
       public CurrentObservable I1
        {
            get { return _I1; }
            // An out-of-range value is rejected with a message and the old I1 is kept, so
            // UpdateParameters runs only for accepted values. I2, I3 and I4 behave the same way.
            set
            {
                if (InstrumentSettings.CheckCurrentRange(value))
                {
                    _I1 = value;
                    UpdateParameters();
                }
                else
                {
                    string str = value.Value + value.Unit.ToString() + " is not in the current range";
                    Utils.Message(str);
                }
            }
        }

        [Category("EC Parameters")]
        [DisplayName("E2 Potential")]
        [Description("E2  Potential")]
        [Browsable(true)]
        public VoltageObservable E2
        {
            get { return _E2; }
            set
            {
                // E2 is the start of the step series. UpdateParameters may then move E4 so that it
                // lies a whole number of E3 increments from E2.
                if (!InstrumentSettings.SetVoltageLimits(value, E2))
                {
                    string str = value.ToString() + " is out of voltage ranges.  Automatically limited it to " + E2.ToString();
                    Utils.Message(str);
                }
                UpdateParameters();
            }
        }

        [Category("EC Parameters")]
        [DisplayName("I2 Current")]
        [RefreshProperties(RefreshProperties.All)]
        [Description("I2 Current")]
        [Browsable(false)]
        public CurrentObservable I2
        {
            get { return _I2; }
            set
            {
                if (InstrumentSettings.CheckCurrentRange(value))
                {
                    _I2 = value;
                    UpdateParameters();
                }
                else
                {
                    string str = value.Value + value.Unit.ToString() + " is not in the current range";
                    Utils.Message(str);
                }
            }
        }

        [Category("EC Parameters")]
        [DisplayName("E3 Potential")]
        [Description("Delta  Potential")]
        [Browsable(true)]
        public VoltageObservable E3
        {
            get { return _E3; }
            set
            {
                // E3 is the increment, so changing it can change both the step count and the
                // snapped E4.
                if (!InstrumentSettings.SetVoltageLimits(value, E3))
                {
                    string str = value.ToString() + " is out of voltage ranges.  Automatically limited it to " + E3.ToString();
                    Utils.Message(str);
                }
                UpdateParameters();
            }
        }

        [Category("EC Parameters")]
        [DisplayName("I3 Current")]
        [RefreshProperties(RefreshProperties.All)]
        [Description("I3 Current")]
        [Browsable(false)]
        public CurrentObservable I3
        {
            get { return _I3; }
            set
            {
                if (InstrumentSettings.CheckCurrentRange(value))
                {
                    _I3 = value;
                    UpdateParameters();
                }
                else
                {
                    string str = value.Value + value.Unit.ToString() + " is not in the current range";
                    Utils.Message(str);
                }
            }
        }

        [Category("EC Parameters")]
        [DisplayName("E4 Potential")]
        [Description("Step Potential")]
        [Browsable(true)]
        public VoltageObservable E4
        {
            get { return _E4; }
            set
            {
                // Whatever E4 holds after the call is rounded by UpdateParameters to the nearest
                // whole step from E2. With E2 = 100 mV, E3 = 100 mV and 460 mV, the steps are 3.6
                // + 0.5 = 4.1, truncated to 4, and E4 becomes 500 mV.
                if (!InstrumentSettings.SetVoltageLimits(value, E4))
                {
                    string str = value.ToString() + " is out of voltage ranges.  Automatically limited it to " + E4.ToString();
                    Utils.Message(str);
                }
                UpdateParameters();
            }
        }

        [Category("EC Parameters")]
        [DisplayName("I4 Current")]
        [RefreshProperties(RefreshProperties.All)]
        [Description("I4 Current")]
        [Browsable(false)]
        public CurrentObservable I4
        {
            get { return _I4; }
            set
            {
                if (InstrumentSettings.CheckCurrentRange(value))
                {
                    _I4 = value;
                    UpdateParameters();
                }
                else
                {
                    string str = value.Value + value.Unit.ToString() + " is not in the current range";
                    Utils.Message(str);
                }
            }
        }


        [Category("EC Parameters")]
        [ReadOnly(true)]
        [Description("The number of steps to perform.")]
        [RefreshProperties(RefreshProperties.All)]
        public uint Steps
        {
            get { return _nsteps; }
            set
            {
                // Zero is ignored. In potentiostat and galvanostat mode UpdateParameters
                // recomputes the count unless the sign rule fails, so an assigned count lasts only
                // in other modes or while that rule fails.
                if (value > 0)
                {
                    _nsteps = value;
                    UpdateParameters();
                }
            }
        }

        [Category("General")]
        [Description("The title of the current experiment.")]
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
        /// Derives the step count as (end − start) / increment, rounded to nearest by adding 0.5
        /// before the unsigned cast. It then rewrites the end value as start + increment × steps in
        /// mV or mA and converts it back to its previous unit. When the sign rule fails, the
        /// duration is zeroed and the method returns before the base update.
        /// </summary>
        protected override void UpdateParameters()
        {
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
            {
                if (Math.Sign(_E4.getValue(VoltageUnits.mV) - E2.getValue(VoltageUnits.mV)) != Math.Sign(_E3.getValue(VoltageUnits.mV)))
                {
                    _duration.Value = 0;
                    return;
                }
                LabUnits initial = _E4.Unit;
                // For example, E2 = 100 mV, E3 = 100 mV and E4 = 420 mV give 3.2 + 0.5 = 3.7,
                // truncated to 3 steps, and E4 becomes 400 mV. A negative increment with a
                // matching negative span, such as −300 / −100, still yields a positive count.
                _nsteps = (uint)((_E4.getValue(VoltageUnits.mV) - _E2.getValue(VoltageUnits.mV)) / _E3.getValue(VoltageUnits.mV) + 0.5);
                _E4.Value = _E2.getValue(VoltageUnits.mV) + _E3.getValue(VoltageUnits.mV) * _nsteps;
                _E4.Unit = VoltageUnits.mV;
                // The end value is written in mV first and then converted, so an E4 entered in
                // volts is still shown in volts.
                _E4.ConvertTo(initial);
            }
            else if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode)
            {

                if (Math.Sign(_I4.getValue(CurrentUnits.mA) - I2.getValue(CurrentUnits.mA)) != Math.Sign(_I3.getValue(CurrentUnits.mA)))
                {
                    _duration.Value = 0;
                    return;
                }
                LabUnits initial = _I4.Unit;
                _nsteps = (uint)((_I4.getValue(CurrentUnits.mA) - _I2.getValue(CurrentUnits.mA)) / _I3.getValue(CurrentUnits.mA) + 0.5);
                _I4.Value = _I2.getValue(CurrentUnits.mA) + _I3.getValue(CurrentUnits.mA) * _nsteps;
                _I4.Unit = CurrentUnits.mA;
                _I4.ConvertTo(initial);
            }
            // In other feedback modes neither set is touched, and the duration uses the existing
            // step count.
            _duration = GetTotalStepTime();
            base.UpdateParameters();
        }
        /// <summary>
        /// The total in ms is the step count times one period of 2 × (T2 + T3 + T4), plus the
        /// settle time. With the defaults and 3 steps, this is 3 × 2400 = 7200 ms plus settle.
        /// </summary>
        public override TimeObservable GetTotalStepTime()
        {
            double t = 2 * (this._T2.getValue(NORRELIXInstrumentPool.TimeUnits.msec) 
                + this._T3.getValue(NORRELIXInstrumentPool.TimeUnits.msec) 
                + this._T4.getValue(NORRELIXInstrumentPool.TimeUnits.msec));
            return new TimeObservable(t * _nsteps + this._settle.getValue(NORRELIXInstrumentPool.TimeUnits.msec), NORRELIXInstrumentPool.TimeUnits.msec);
        }

        /// <summary>
        /// Sends the whole pulse program as one batch, then the base start, then the start command
        /// on its own. The program has seven points, 0 to 6, each given a value, an increment
        /// setting and a hold time, and the step count goes out as a loop limit.
        /// </summary>
        protected override void SendStartExptCommand(LabInstrument instrument)
        {
            StringBuilder sb = new StringBuilder();

            // The current range index is sent one higher than the stored index.
            sb.Append(RemoteCommands.IRANGE((ushort)(InstrumentSettings.currentRangeIndex + 1)));
            sb.Append("CEENAB 0" + RemoteCommands.DELIMITER);
            sb.Append("PLINIT" + RemoteCommands.DELIMITER);
            sb.Append("PLSTOP" + RemoteCommands.DELIMITER);
            sb.Append("PPOINT 6" + RemoteCommands.DELIMITER);

            int initial, start, delta;
            double Iref;
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
            {
                // Potentials are sent as whole mV, truncated by the cast, so 100.7 mV is sent as
                // 100.
                initial = (int)E1.getValue(VoltageUnits.mV);
                start = (int)E2.getValue(VoltageUnits.mV);
                delta = (int)E3.getValue(VoltageUnits.mV);
                int final = (int)E4.getValue(VoltageUnits.mV);
            }
            else
            {
                Iref = InstrumentSettings.GetMaxCurrent();
                // Currents are scaled so that a mA value equal to Iref maps to 2000, then rounded.
                // I2 = 100 mA with Iref = 1000 gives 200.
                initial = Utils.getRoundValue(I1.getValue(CurrentUnits.mA) * 2000 / Iref);
                start = Utils.getRoundValue(I2.getValue(CurrentUnits.mA) * 2000 / Iref);
                delta = Utils.getRoundValue(I3.getValue(CurrentUnits.mA) * 2000 / Iref);
                int final = Utils.getRoundValue(I4.getValue(CurrentUnits.mA) * 2000 / Iref);
            }


            // the extra step data prepares for the PINCREM command towards the end.  We want to "ramp"
            // back to the original potential without core dumping
            // the last step appears to need an extra step.  ramping back up does not require the extra steps.

            sb.Append(RemoteCommands.PSTEPS(delta) + RemoteCommands.DELIMITER);

            // The loop limit is one less than the step count but never below 1: 3 steps gives 2,
            // while 1 or 0 steps both give 1.
            int steps = (int)_nsteps - 1;
            if (steps < 1)
                steps = 1;
            sb.Append(RemoteCommands.PLIMIT(Convert.ToUInt32(steps)) + RemoteCommands.DELIMITER);

            // The increasing steps
            sb.Append(RemoteCommands.PDATAP(0, initial) + RemoteCommands.DELIMITER);
            // With E1 = 0, E2 = 100 mV and E3 = 100 mV, points 0 to 6 are 0, 100, 200, 0, 100, 0,
            // 0. Points 1–2 step up by delta, points 4–5 step down by delta, and each pair is
            // followed by a return to the initial value.
            sb.Append(RemoteCommands.PDATAP(1, initial + start) + RemoteCommands.DELIMITER);
            sb.Append(RemoteCommands.PDATAP(2, initial + start + delta) + RemoteCommands.DELIMITER);
            // the decreasing steps
            sb.Append(RemoteCommands.PDATAP(3, initial) + RemoteCommands.DELIMITER);
            sb.Append(RemoteCommands.PDATAP(4, initial + start) + RemoteCommands.DELIMITER);
            sb.Append(RemoteCommands.PDATAP(5, initial + start - delta) + RemoteCommands.DELIMITER);
            sb.Append(RemoteCommands.PDATAP(6, initial) + RemoteCommands.DELIMITER);

            // The two PINCRM sets differ only in the last field for point 5, which is 1 when the
            // loop limit is 1 and 0 otherwise.
            if (steps == 1)
            {
                // Minilab is fussy about these commands.  If the number of steps is to small, the potential does
                // not ramp correctly.  Setting the start command to the number of steps is the remedy for this
                sb.Append("PINCRM 0 0 0 " + RemoteCommands.DELIMITER);
                sb.Append("PINCRM 1 1 0" + RemoteCommands.DELIMITER);
                sb.Append("PINCRM 2 1 0" + RemoteCommands.DELIMITER);
                sb.Append("PINCRM 3 0 0" + RemoteCommands.DELIMITER);
                sb.Append("PINCRM 4 1 0" + RemoteCommands.DELIMITER);
                sb.Append("PINCRM 5 1 1" + RemoteCommands.DELIMITER);
                sb.Append("PINCRM 6 0 1" + RemoteCommands.DELIMITER);

            }
            else
            {
                sb.Append("PINCRM 0 0 0 " + RemoteCommands.DELIMITER);
                sb.Append("PINCRM 1 1 0" + RemoteCommands.DELIMITER);
                sb.Append("PINCRM 2 1 0" + RemoteCommands.DELIMITER);
                sb.Append("PINCRM 3 0 0" + RemoteCommands.DELIMITER);
                sb.Append("PINCRM 4 1 0" + RemoteCommands.DELIMITER);
                sb.Append("PINCRM 5 1 0" + RemoteCommands.DELIMITER);
                sb.Append("PINCRM 6 0 1" + RemoteCommands.DELIMITER);
            }

            // the amount of time to pause between these settings, default is 250us
            // need to know (by both sampling and sourcing) which one to sample;
            // so here it is 1, meaning sample the second data point of the pulse
            sb.Append(RemoteCommands.PHOLDT(0, (uint)(_settle.getValue(TimeUnits.usec) / 4.0)) + RemoteCommands.DELIMITER);
            // Each hold is the time in microseconds divided by 4 and truncated, so T2 = 300 ms
            // becomes 300000 µs and then 75000. Point 0 holds for the settle time, and points 1–3
            // and 4–6 each repeat T2, T3, T4, matching the period in GetTotalStepTime.
            sb.Append(RemoteCommands.PHOLDT(1, (uint)(_T2.getValue(TimeUnits.usec) / 4.0)) + RemoteCommands.DELIMITER);
            sb.Append(RemoteCommands.PHOLDT(2, (uint)(_T3.getValue(TimeUnits.usec) / 4.0)) + RemoteCommands.DELIMITER);
            sb.Append(RemoteCommands.PHOLDT(3, (uint)(_T4.getValue(TimeUnits.usec) / 4.0)) + RemoteCommands.DELIMITER);
            sb.Append(RemoteCommands.PHOLDT(4, (uint)(_T2.getValue(TimeUnits.usec) / 4.0)) + RemoteCommands.DELIMITER);
            sb.Append(RemoteCommands.PHOLDT(5, (uint)(_T3.getValue(TimeUnits.usec) / 4.0)) + RemoteCommands.DELIMITER);
            sb.Append(RemoteCommands.PHOLDT(6, (uint)(_T4.getValue(TimeUnits.usec) / 4.0)) + RemoteCommands.DELIMITER);
            // Only this final command ends with the terminator; every earlier one in the batch
            // ends with the delimiter.
            sb.Append("PLENDM 1" + RemoteCommands.TERMINATOR);


            // The program is loaded and pulse init runs before the base start and before the start
            // command.
            SendAll(instrument, sb.ToString(),true);

            RunPulseInit(instrument);

            base.SendStartExptCommand(instrument);


            sb.Clear();
            // The builder is cleared and reused for the start command, which is sent on its own
            // with 3000 as the last argument.
            sb.Append(RemoteCommands.PSTART + " 0" + RemoteCommands.TERMINATOR);
            instrument.RunCommand(sb.ToString(), false, 0, 3000);
        }
        /// <summary>
        /// Sends PLINIT, the same command that opens the program batch, before the base stop
        /// handling.
        /// </summary>
        protected override void SendStopExptCommand(LabInstrument instrument)
        {
            instrument.RunCommand(RemoteCommands.PLINIT, false, 0, 3000);
            base.SendStopExptCommand(instrument);
        }
        protected override void Preprocessing()
        {
        }
        protected override void Processing(LabDataBlob blob, LabDataPoint point)
        {
            base.Processing(blob, point);
        }
        protected override List<LabDataBlob> PostProcessing()
        {
            return base.PostProcessing();
        }

        #endregion

        /// <summary>
        /// Uses the first ECInstrument in the list. Parameters are validated before the instrument
        /// checks, so an invalid setup is reported even when there is no instrument. A missing
        /// instrument or link ends the run without a message, and a virtual link hands the whole
        /// run to VirtualRun.
        /// </summary>
        protected override void Run(List<LabInstrument> instrumentList, LabControl parentCtl, BackgroundWorker worker)
        {
            try
            {
                ECInstrument ecsrs = null;
                foreach (ILabInstrument i in instrumentList)
                {
                    if (i is ECInstrument)
                    {
                        ecsrs = (ECInstrument)i;
                        break;
                    }
                }
                string str=string.Empty;
                    if (!CheckParametersValidity(out str))
                    {
                        Utils.Message(str);
                        return;
                    }

                if (ecsrs == null)
                    return;

                ComLink link = ecsrs.ActiveLink;
                if (link == null)
                    return;
                if (link is ECVirtualLink)
                {
                    ECVirtualLink virtualLink = (ECVirtualLink)link;
                    this.VirtualRun(virtualLink,instrumentList, parentCtl, worker);
                    return;
                }
                base.Run(instrumentList, parentCtl, worker);
                ClearData();

                TimeObservable totalTime = this.GetTotalStepTime();

                // The start of this run's data is a copy of the elapsed time, taken after base.Run
                // and ClearData.
                TimeObservable savedDataPointStart = this._elapsedTime.Clone() as TimeObservable;
                // In burst mode, the stored duration replaces the computed step time.
                if (BurstMode)
                {
                    totalTime = this._duration;
                }
                ecsrs.BurstMode = BurstMode;
                // The instrument's burst mode follows the experiment's setting only when the time
                // is clipped; otherwise it is forced off.
                if (!this._bClippedTime)
                {
                    ecsrs.BurstMode = false;
                }
                // Stop is sent in finally, so it follows even when starting or data processing
                // throws. The exception then reaches the outer catch and is shown as a message
                // box.
                try
                {
                    SendStartExptCommand(ecsrs);

                    CommonDataProcessing(ecsrs, savedDataPointStart, totalTime, worker, WaveType.ePulse);
                }
                finally
                {
                    SendStopExptCommand(ecsrs);
                }
            }
            catch (Exception ex)
            {
                Utils.Message(ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        protected bool PostProcessing(BackgroundWorker worker)
        {
            return true;
        }

        /// <summary>
        /// Returns the programmed value at dTime, which is compared against times in microseconds,
        /// in mV for potentiostat mode or mA for galvanostat mode. Before the settle time, or after
        /// step-count periods, it returns the initial value. Within period n the segments are:
        /// start + n·delta, start + (n+1)·delta, initial, start + n·delta, start + (n−1)·delta,
        /// then initial.
        /// </summary>
        public override StandardObservable CalculateVirtualForm(eFeedbackType etype, double dTime)
        {
            StandardObservable obs = null;
            double settle = _settle.getValue(TimeUnits.usec);
            double t2 = _T2.getValue(TimeUnits.usec);
            double t3 = _T3.getValue(TimeUnits.usec);
            double t4 = _T4.getValue(TimeUnits.usec);
            double initial = 0;
            double start = 0;
            double delta = 0;
            if (etype == eFeedbackType.ePotentiostatMode)
            {
                obs = new VoltageObservable();
                obs.Unit = VoltageUnits.mV;
                initial = _E1.getValue(VoltageUnits.mV);
                start = _E2.getValue(VoltageUnits.mV);
                delta = _E3.getValue(VoltageUnits.mV);
            }
            else if (etype == eFeedbackType.eGalvanostatMode)
            {
                obs = new CurrentObservable();
                obs.Unit = CurrentUnits.mA;
                initial = _I1.getValue(CurrentUnits.mA);
                start = _I2.getValue(CurrentUnits.mA);
                delta = _I3.getValue(CurrentUnits.mA);
            }

            // one period holds the forward and the reverse pulse
            double period = 2 * (t2 + t3 + t4);
            obs.Value = initial;
            // For dTime just before settle, the quotient lies between −1 and 0 and truncates to n
            // = 0, so the begin test below fails and the initial value stays.
            int n = (int)((dTime - settle) / period);
            double begin = settle + n * period;
            // Segment bounds are inclusive at both ends, so at a boundary the earlier branch wins.
            if (n < _nsteps && dTime >= begin && dTime <= settle + (n + 1) * period)
            {
                if (dTime >= begin && dTime <= begin + t2)
                {
                    obs.Value = start + n * delta;
                }
                else if (dTime >= begin + t2 && dTime <= begin + t2 + t3)
                {
                    // With settle = 1000 µs and the default timings, dTime = 1000 + 2400000 +
                    // 350000 gives n = 1 and an offset of 350000. That is past T2 = 300000 but
                    // within T2 + T3, so the value is start + 2·delta, which is 300 mV for the
                    // default E2 and E3.
                    obs.Value = start + (n + 1) * delta;
                }
                else if (dTime >= begin + t2 + t3 && dTime <= begin + t2 + t3 + t4)
                {
                    obs.Value = initial;
                }
                else if (dTime >= begin + t2 + t3 + t4 && dTime <= begin + t2 + t3 + t4 + t2)
                {
                    obs.Value = start + n * delta;
                }
                else if (dTime >= begin + t2 + t3 + t4 + t2 && dTime <= begin + t2 + t3 + t4 + t2 + t3)
                {
                    // In the first period n = 0, so this segment yields start − delta.
                    obs.Value = start + (n - 1) * delta;
                }
                else if (dTime >= begin + t2 + t3 + t4 + t2 + t3 && dTime <= begin + t2 + t3 + t4 + t2 + t3 + t4)
                {
                    obs.Value = initial;
                }
            }
            return obs;
        }
    }
}
