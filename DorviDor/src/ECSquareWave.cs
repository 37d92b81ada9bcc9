/*
 * Models a square-wave experiment that runs in either potentiostat mode (E1–E4) or galvanostat
 * mode (I1–I4). A start level, a per-step increment, an offset applied in the first half of each
 * T2 period and an end level set the step count and the total duration. Both constructors end in
 * CommonInit, which registers the calculated and sampled observables and then runs
 * UpdateFeedbackMode and UpdateParameters, so the step count and duration always follow the
 * fields. Run validates the parameters and dispatches to a virtual run or a real one. The real run
 * sends the pulse-logic program, processes data and always sends the stop command.
 * CalculateVirtualForm gives the simulated potential for any time.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Runtime.Serialization;
using ECUtilLib;
using System.ComponentModel;

using NORRELIXInstrumentPool;



namespace DorviDor
{
    /// <summary>
    /// Saved through GetObjectData and restored by the protected constructor, which use the same
    /// key names.
    /// </summary>
    [Serializable()]
   public class ECSquareWave : ECBuiltinExpt, IPulse, IDataErrorInfo 
    {
        /// <summary>
        /// Sample interval. The Ts setter keeps it between zero and T2.
        /// </summary>
        private TimeObservable _Ts = new TimeObservable(10, TimeUnits.msec);
        /// <summary>
        /// Length of one step period. GetTotalStepTime multiplies it by the step count and adds the
        /// settle time.
        /// </summary>
        private TimeObservable _T2 = new TimeObservable(200, TimeUnits.msec);
        /// <summary>
        /// In potentiostat mode E1 is the start level, E2 the increment per step, E3 the offset
        /// added during the first half of each period, and E4 the end level. UpdateParameters snaps
        /// E4 to E1 + E2 * steps.
        /// </summary>
        private VoltageObservable _E1 = new VoltageObservable(0, VoltageUnits.V);
        private VoltageObservable _E2 = new VoltageObservable(100, VoltageUnits.mV);
        private VoltageObservable _E3 = new VoltageObservable(250, VoltageUnits.mV);
        private VoltageObservable _E4 = new VoltageObservable(500, VoltageUnits.mV);

        /// <summary>
        /// Galvanostat counterparts of E1–E4, with the same roles and the same snapping of I4.
        /// </summary>
        private CurrentObservable _I1 = new CurrentObservable(0.0, CurrentUnits.uA);
        private CurrentObservable _I2 = new CurrentObservable(100, CurrentUnits.uA);
        private CurrentObservable _I3 = new CurrentObservable(250, CurrentUnits.uA);
        private CurrentObservable _I4 = new CurrentObservable(500, CurrentUnits.uA);

        /// <summary>
        /// Default only. UpdateParameters recomputes it from the start, end and increment of the
        /// active mode.
        /// </summary>
        private uint _nsteps = 8;
        /// <summary>
        /// The title is set before CommonInit, which ends by recomputing parameters.
        /// </summary>
        public ECSquareWave()
        {
            _title = "Square Wave Experiment";
            CommonInit();
        }

        #region IDataErrorInfo Members

        /// <summary>
        /// Always null, so errors are reported only through the per-column indexer below.
        /// </summary>
        string System.ComponentModel.IDataErrorInfo.Error
        {
            get { return null; }
        }

        /// <summary>
        /// Returns an error message for the named column, or null when the check passes. Only I1–I4
        /// and E1, E2, E4 produce messages.
        /// </summary>
        string System.ComponentModel.IDataErrorInfo.this[string columnName]
        {
            get
            {
                string str = string.Empty;
                if (columnName == "I1")
                {
                    // The candidate passed is the stored property. For I1, I2 and I4, the sign
                    // rule inside the check also reads the stored fields.
                    if (!CheckParameterValidity(I1, "I1", out str))
                    {
                        return str;
                    }
                }
                if (columnName == "I2")
                {
                    if (!CheckParameterValidity(I2, "I2", out str))
                    {
                        return str;
                    }
                }
                if (columnName == "I3")
                {
                    if (!CheckParameterValidity(I3, "I3", out str))
                    {
                        return str;
                    }
                }
                if (columnName == "I4")
                {
                    if (!CheckParameterValidity(I4, "I4", out str))
                    {
                        return str;
                    }
                }
                // Passing null is enough here because the voltage branch never reads param. It
                // compares the stored _E1, _E2 and _E4.
                if (columnName == "E1" || columnName == "E2" || columnName == "E3" ||
                    columnName == "E4")
                {
                    if (!CheckParameterValidity(null, columnName, out str))
                    {
                        return str;
                    }
                }
                return null;
            }
        }

        #endregion

        #region IPulse Members

        /// <summary>
        /// Returns the field itself, so changes made through the returned object reach this
        /// experiment.
        /// </summary>
        public LabObservable GetTs()
        {
            return _Ts;
        }

        /// <summary>
        /// The edge type is fixed, whatever the mode or levels.
        /// </summary>
        public EdgesType GetEdgeType()
        {
            return EdgesType.eRising;
        }

        #endregion


        /// <summary>
        /// A file saved without Ts loads with its field default of 10 ms. CommonInit re-registers
        /// the observables and recomputes the step count and duration.
        /// </summary>
        protected ECSquareWave(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Unlike Ts, each of these keys is required. A missing one makes GetValue throw
            // SerializationException out of the constructor.
            _T2 = (TimeObservable)info.GetValue("T2", typeof(TimeObservable));
            _E1 = (VoltageObservable)info.GetValue("E1", typeof(VoltageObservable));
            _E2 = (VoltageObservable)info.GetValue("E2", typeof(VoltageObservable));
            _E3 = (VoltageObservable)info.GetValue("E3", typeof(VoltageObservable));
            _E4 = (VoltageObservable)info.GetValue("E4", typeof(VoltageObservable));
            _I1 = (CurrentObservable)info.GetValue("I1", typeof(CurrentObservable));
            _I2 = (CurrentObservable)info.GetValue("I2", typeof(CurrentObservable));
            _I3 = (CurrentObservable)info.GetValue("I3", typeof(CurrentObservable));
            _I4 = (CurrentObservable)info.GetValue("I4", typeof(CurrentObservable));
            try
            {
                _Ts = (TimeObservable)info.GetValue("Ts", typeof(TimeObservable));
            }
            catch (SerializationException)
            {
                _Ts = new TimeObservable(10, TimeUnits.msec);
            }
            // Must run after every field is read, because UpdateParameters inside it reads T2, the
            // levels and the increments.
            CommonInit();
        }


        /// <summary>
        /// Checks one named parameter. I1–I4 must pass the instrument current-range check on param.
        /// I1, I2 and I4 also need sign(I4 − I1) to equal sign(I2), using the stored fields rather
        /// than param. Example: I1 = 0, I4 = 500 uA, I2 = 100 uA gives +1 and +1, which is valid.
        /// I2 = −100 uA gives +1 against −1, which fails. I4 equal to I1 gives 0 and always fails
        /// with a nonzero increment.
        /// </summary>
        public override bool CheckParameterValidity(object param, string paramName, out string str)
        {
            str = string.Empty;
            if (paramName == "I1")
            {
                // The cast requires param to be a CurrentObservable for the current names.
                if (!InstrumentSettings.CheckCurrentRange((CurrentObservable)param))
                {
                    str = paramName + " is not in the current range";
                    return false;
                }
                if (Math.Sign(_I4.getValue(CurrentUnits.mA) - I1.getValue(CurrentUnits.mA))
                    != Math.Sign(_I2.getValue(CurrentUnits.mA)))
                {
                    str = "mutually exclusive parameters: I1,I2,I4";
                    return false;
                }
                return true;
            }
            if (paramName == "I2")
            {
                if (!InstrumentSettings.CheckCurrentRange((CurrentObservable)param))
                {
                    str = paramName + " is not in the current range";
                    return false;
                }
                if (Math.Sign(_I4.getValue(CurrentUnits.mA) - I1.getValue(CurrentUnits.mA))
                    != Math.Sign(_I2.getValue(CurrentUnits.mA)))
                {
                    str = "mutually exclusive parameters: I1,I2,I4";
                    return false;
                }
                return true;
            }
            // I3 is only range-checked because it is not part of the start, end and increment
            // relation.
            if (paramName == "I3")
            {
                if (!InstrumentSettings.CheckCurrentRange((CurrentObservable)param))
                {
                    str = paramName + " is not in the current range";
                    return false;
                }
                return true;
            }
            if (paramName == "I4")
            {
                if (!InstrumentSettings.CheckCurrentRange((CurrentObservable)param))
                {
                    str = paramName + " is not in the current range";
                    return false;
                }
                if (Math.Sign(_I4.getValue(CurrentUnits.mA) - I1.getValue(CurrentUnits.mA))
                    != Math.Sign(_I2.getValue(CurrentUnits.mA)))
                {
                    str = "mutually exclusive parameters: I1,I2,I4";
                    return false;
                }
                return true;
            }
            // There is no range check here. Voltage limits are applied in the E setters. Only the
            // direction rule sign(E4 − E1) = sign(E2) is enforced.
            if (paramName == "E1" || paramName == "E2" || paramName == "E4")
            {
                if (Math.Sign(_E4.getValue(VoltageUnits.mV) - E1.getValue(VoltageUnits.mV))
                    != Math.Sign(_E2.getValue(VoltageUnits.mV)))
                {
                    str = "mutually exclusive parameters: E1,E2,E4";
                    return false;
                }
                return true;
            }
            // Any name not matched above returns false with str left empty.
            return false;
        }

        /// <summary>
        /// Validates the active mode and collects one line per failure. Potentiostat mode checks
        /// only E1, whose check already covers the E1, E2, E4 rule. Galvanostat mode checks all
        /// four currents, so a broken sign rule appears up to three times. Any other feedback type
        /// returns true.
        /// </summary>
        public override bool CheckParametersValidity(out string param) 
       {
           bool bValid = true;
           param = string.Empty;
           string str = string.Empty;

           if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
           {
               if (!CheckParameterValidity(_E1, "E1", out str))
               {
                   bValid = false;
                   param = param + str + "\n";
               }
           }
           else if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode)
           {
               if (!CheckParameterValidity(_I1, "I1", out str))
               {
                   bValid = false;
                   param = param + str + "\n";
               }
               if (!CheckParameterValidity(_I2, "I2", out str))
               {
                   bValid = false;
                   param = param + str + "\n";
               }
               if (!CheckParameterValidity(_I3, "I3", out str))
               {
                   bValid = false;
                   param = param + str + "\n";
               }
               if (!CheckParameterValidity(_I4, "I4", out str))
               {
                   bValid = false;
                   param = param + str + "\n";
               }
           }

           return bValid;
       
       }

       /// <summary>
       /// Calls the base first, then registers two calculated and three sampled observables. The
       /// mode and parameter updates come last so they see the registered state.
       /// </summary>
       protected override void CommonInit ()
       {
 	         base.CommonInit ();
             CalculatedFormObservableInfo calculatedPotential = new CalculatedFormObservableInfo(ObservableState.UserSelectable,
                 ObservableTag.CALC_E, ObservableType.Voltage, VoltageUnits.V, typeof(double), AxisType.Y1Axis,
                 ObservableInfoType.Calculated, "Calculated Potential", true, true);

             RegisterObservable(calculatedPotential);

             CalculatedFormObservableInfo calculatedCurrent = new CalculatedFormObservableInfo(ObservableState.UserSelectable,
                 ObservableTag.CALC_I, ObservableType.Current, CurrentUnits.A, typeof(double), AxisType.Y1Axis,
                 ObservableInfoType.Calculated, "Calculated Current", true, true);

             RegisterObservable(calculatedCurrent);

            
             // The sampled potential is taken from the E observable.
             SquareWavePulseObservableInfo sampledPotential = new SquareWavePulseObservableInfo (
                 ObservableState.UserSelectable, ObservableTag.E_SAMPLED,ObservableTag.E,ObservableType.Voltage, VoltageUnits.V, typeof(double),
                                   AxisType.Y1Axis, ObservableInfoType.Sampled, "", true, true);

             sampledPotential.EdgeObservableTag = ObservableTag.E;
             RegisterObservable(sampledPotential);

             SquareWavePulseObservableInfo sampledCurrent = new SquareWavePulseObservableInfo ( 
                 ObservableState.UserSelectable, ObservableTag.I_SAMPLED , ObservableTag.I,ObservableType.Current, CurrentUnits.A, typeof(double),
                                     AxisType.Y1Axis, ObservableInfoType.Sampled, "", true, true);

             // The sampled current uses E as its edge observable, as the potential does. Edges
             // come from the potential waveform even though the data comes from I.
             sampledCurrent.EdgeObservableTag = ObservableTag.E;
             RegisterObservable(sampledCurrent);


             SquareWavePulseObservableInfo sampledCurrentDiff = new SquareWavePulseObservableInfo ( 
                 ObservableState.UserSelectable, ObservableTag.I_SAMPLED_DIFF , ObservableTag.I,ObservableType.Current, CurrentUnits.A, typeof(double),
                                     AxisType.Y1Axis, ObservableInfoType.Sampled, "", true, true);

             sampledCurrentDiff.EdgeObservableTag = ObservableTag.E;
             // The current-difference observable is built exactly like the sampled current, except
             // for its own tag.
             RegisterObservable(sampledCurrentDiff);

             _shortName = "sw";
             // Applied at the end of CommonInit, so it runs after both construction and
             // deserialization.
             UpdateFeedbackMode(_instrumentSettings.ControlLoopSettings.feedbacktype);
             UpdateParameters();
       }

        /// <summary>
        /// The key names must match those read in the protected constructor. Renaming one breaks
        /// loading of saved experiments.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("T2", _T2);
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

        public override string ToString()
        {
            return "Square Wave";
        }

        /// <summary>
        /// The comparison is in microseconds, so units may differ. A value above T2 becomes a clone
        /// of T2 (T2 = 200 ms, value 300 ms gives Ts = 200 ms). A negative Value zeroes the
        /// existing _Ts and drops the incoming object. The sign test reads the raw Value, which
        /// does not depend on the unit.
        /// </summary>
        [Description("Ts interval")]
        [Category("EC Parameters")]
        [DisplayName("Ts Interval")]
        [RefreshProperties(RefreshProperties.All)]
        public TimeObservable Ts
        {
            get
            {
                return _Ts;
            }
            set
            {
                if (value.getValue(TimeUnits.usec) > _T2.getValue(TimeUnits.usec))
                {
                    // Reads the T2 property, which returns _T2. The clone keeps Ts from sharing an
                    // object with T2.
                    _Ts = (TimeObservable)T2.Clone();
                }
                else if (value.Value < 0)
                {
                    _Ts.Value = 0;
                }
                else
                    _Ts = value;
                UpdateParameters();
            }

        }

        public override void UpdateFeedbackMode(eFeedbackType feedbackType)
        {
            AttributeHelper.SetBrowsable(this,"I1", (feedbackType == eFeedbackType.eGalvanostatMode));
            AttributeHelper.SetBrowsable(this, "I2", (feedbackType == eFeedbackType.eGalvanostatMode));
            AttributeHelper.SetBrowsable(this, "I3", (feedbackType == eFeedbackType.eGalvanostatMode));
            AttributeHelper.SetBrowsable(this, "I4", (feedbackType == eFeedbackType.eGalvanostatMode));
            AttributeHelper.SetBrowsable(this, "E1", (feedbackType == eFeedbackType.ePotentiostatMode));
            AttributeHelper.SetBrowsable(this, "E2", (feedbackType == eFeedbackType.ePotentiostatMode));
            AttributeHelper.SetBrowsable(this, "E3", (feedbackType == eFeedbackType.ePotentiostatMode));
            AttributeHelper.SetBrowsable(this, "E4", (feedbackType == eFeedbackType.ePotentiostatMode));
            base.UpdateFeedbackMode(feedbackType);
            UpdateParameters();

        }

        /// <summary>
        /// Zero is ignored. A stored value is recomputed right away by UpdateParameters in both
        /// modes, so it survives only when the sign rule fails or the mode is neither potentiostat
        /// nor galvanostat.
        /// </summary>
        [Description("The number of steps to perform.")]
        [Category("EC Parameters")]
        [ReadOnly(true)]
        [RefreshProperties(RefreshProperties.All)]
        public uint Steps
        {
            get
            {
                return _nsteps;
            }
            set
            {
                if (value > 0)
                {
                    _nsteps = value;
                    UpdateParameters();
                }
            }
        }

        /// <summary>
        /// _T2 is stored before Ts is compared, so the Ts setter clamps against the new period.
        /// That path calls UpdateParameters once inside the Ts setter and again here.
        /// </summary>
        [Description("T2 interval")]
        [Category("EC Parameters")]
        [DisplayName("T2 Interval")]
        [RefreshProperties(RefreshProperties.All)]
        public TimeObservable T2
        {
            get
            {
                return _T2;
            }
            set
            {
                _T2 = value;
                if (_Ts.getValue(TimeUnits.usec) > _T2.getValue(TimeUnits.usec))
                {
                    Ts = (TimeObservable)T2.Clone();
                }
                UpdateParameters();
            }


        }


        /// <summary>
        /// _E1 is never reassigned here, so the property keeps the same object. SetVoltageLimits
        /// receives both the new value and that object. On failure, the message shows E1 as it
        /// stands after the call.
        /// </summary>
        [Description("E1 Potential")]
        [Category("EC Parameters")]
        [DisplayName("E1 Potential")]
        [Browsable(true)]
        [RefreshProperties(RefreshProperties.All)]
        public VoltageObservable E1
        {
            get
            {
                return _E1;
            }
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

        /// <summary>
        /// Follows the same pattern as E1, with the E2 object passed to SetVoltageLimits. E2 is the
        /// step divisor in UpdateParameters.
        /// </summary>
        [Description("E2 Potential")]
        [Category("EC Parameters")]
        [DisplayName("E2 Potential")]
        [RefreshProperties(RefreshProperties.All)]
        [Browsable(true)]
        public VoltageObservable E2
        {
            get
            {
                return _E2;
            }
            set
            {
                if (!InstrumentSettings.SetVoltageLimits(value, E2))
                {
                    string str = value.ToString() + " is out of voltage ranges.  Automatically limited it to " + E2.ToString();
                    Utils.Message(str);

                }
                UpdateParameters();
            }
        }



        /// <summary>
        /// Follows the same pattern as E1. E3 does not enter the step count, but
        /// SendStartExptCommand and CalculateVirtualForm use it.
        /// </summary>
        [Description("E3 Potential")]
        [Category("EC Parameters")]
        [DisplayName("E3 Potential")]
        [Browsable(true)]
        [RefreshProperties(RefreshProperties.All)]
        public VoltageObservable E3
        {
            get
            {
                return _E3;
            }
            set
            {
                if (!InstrumentSettings.SetVoltageLimits(value, E3))
                {
                    string str = value.ToString() + " is out of voltage ranges.  Automatically limited it to " + E3.ToString();
                    Utils.Message(str);


                }

                UpdateParameters();
            }
        }


        /// <summary>
        /// Follows the same pattern as E1. After this setter, UpdateParameters may still move E4 to
        /// the nearest whole number of steps from E1.
        /// </summary>
        [Description("E4 Potential")]
        [Category("EC Parameters")]
        [DisplayName("E4 Potential")]
        [Browsable(true)]
        [RefreshProperties(RefreshProperties.All)]
        public VoltageObservable E4
        {
            get
            {
                return _E4;
            }
            set
            {
                if (!InstrumentSettings.SetVoltageLimits(value, E4))
                {
                    string str = value.ToString() + " is out of voltage ranges.  Automatically limited it to " + E4.ToString();
                    Utils.Message(str);

                }

                UpdateParameters();
            }
        }

        /// <summary>
        /// An out-of-range value is reported and discarded. The old I1 stays, and UpdateParameters
        /// is not run.
        /// </summary>
        [Description("I1 Current")]
        [Category("EC Parameters")]
        [DisplayName("I1 Current")]
        [Browsable(false)]
        [RefreshProperties(RefreshProperties.All)]
        public CurrentObservable I1
        {
            get
            {
                return _I1;
            }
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

        /// <summary>
        /// Zero is refused because I2 divides the span in UpdateParameters. UpdateParameters still
        /// runs when zero is refused, since the value was in range.
        /// </summary>
        [Description("I2 Current")]
        [Category("EC Parameters")]
        [DisplayName("I2 Current")]
        [Browsable(false)]
        public CurrentObservable I2
        {
            get
            {
                return _I2;
            }
            set
            {
                if (InstrumentSettings.CheckCurrentRange(value))
                {
                    if (value.Value == 0)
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
                    string str = value.Value + value.Unit.ToString() + " is not in the current range";
                    Utils.Message(str);
                }
            }
        }

        /// <summary>
        /// An out-of-range value is reported and discarded. I3 feeds only the pulse point and does
        /// not enter the step count.
        /// </summary>
        [Description("I3 Current")]
        [Category("EC Parameters")]
        [DisplayName("I3 Current")]
        [Browsable(false)]
        public CurrentObservable I3
        {
            get
            {
                return _I3;
            }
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

        /// <summary>
        /// An out-of-range value is reported and discarded. An accepted I4 is then snapped by
        /// UpdateParameters.
        /// </summary>
        [Description("I4 Current")]
        [Category("EC Parameters")]
        [DisplayName("I4 Current")]
        [Browsable(false)]
        public CurrentObservable I4
        {
            get
            {
                return _I4;
            }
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


        /// <summary>
        /// Shown read-only. UpdateParameters fills it from GetTotalStepTime, or zeroes it when the
        /// sign rule fails.
        /// </summary>
        [ReadOnly(true)]
        public override TimeObservable Duration
        {
            get
            {
                return _duration;
            }
            set
            {
                _duration = value;

            }
        }

        [Category("General")]
        [Description("The title of the current experiment.")]
        public override string Title
        {
            get { return _title; }

            // The parent control is refreshed after the new title is stored.
            set { _title = value; UpdateParentControl(this); }

        }

        /// <summary>
        /// Recomputes the step count, the snapped end level and the duration for the active mode.
        /// The base update runs before and after. If the sign rule fails, the duration is zeroed
        /// and the method returns early, leaving the step count and the end level unchanged and
        /// skipping the second base call.
        /// </summary>
        override protected void UpdateParameters()
        {
            base.UpdateParameters();

            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
            {
                if (Math.Sign(_E4.getValue(VoltageUnits.mV) - _E1.getValue(VoltageUnits.mV))
                    != Math.Sign (_E2.getValue (VoltageUnits.mV)))
                {
                    // Sets the Value of the current _duration object instead of replacing it.
                    _duration.Value = 0;
                    return;
                }

                ///Calculate the number of steps using _E2 as the reference. _E4 will be recalculated.
                VoltageUnits eunit = _E4.Unit;
                // Adding 0.5 before the uint cast rounds to the nearest step, because the sign
                // check makes the quotient non-negative. Example: E1 = 0, E2 = 100 mV, E4 = 530 mV
                // gives 5.3 + 0.5, so 5 steps, and E4 becomes 500 mV.
                _nsteps = (uint)((_E4.getValue(VoltageUnits.mV) - _E1.getValue(VoltageUnits.mV)) / _E2.getValue(VoltageUnits.mV) + 0.5);
                _E4.Value = _E1.getValue(VoltageUnits.mV) + _E2.getValue(VoltageUnits.mV) * _nsteps;
                // The new end is written in mV, then converted back to the unit E4 had, so E4 is
                // still shown in the unit it had before.
                _E4.Unit = VoltageUnits.mV;
                _E4.ConvertTo(eunit);

            }
            else if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode)
            {
                if (Math.Sign(_I4.getValue(CurrentUnits.mA) - _I1.getValue(CurrentUnits.mA))
                    != Math.Sign (_I2.getValue (CurrentUnits.mA)))
                {
                    _duration.Value = 0;
                    return;
                }

                CurrentUnits eunit = _I4.Unit;
                // This is the same rounding as for voltage, in mA. Example: I1 = 0, I2 = 0.1 mA,
                // I4 = 0.46 mA gives 4.6 + 0.5, so 5 steps, and I4 becomes 0.5 mA.
                _nsteps = (uint)((_I4.getValue(CurrentUnits.mA) - _I1.getValue(CurrentUnits.mA)) / _I2.getValue(CurrentUnits.mA) + 0.5);
                _I4.Value = _I1.getValue(CurrentUnits.mA) + _I2.getValue(CurrentUnits.mA) * _nsteps;
                _I4.Unit = CurrentUnits.mA;
                _I4.ConvertTo(eunit);

            }
            // Runs only after the step count is final, because the duration depends on it.
            _duration = GetTotalStepTime();
            base.UpdateParameters();

        }

        /// <summary>
        /// Duration is T2 × steps + settle, in ms. Example: T2 = 200 ms, 8 steps and 50 ms settle
        /// give 1650 ms.
        /// </summary>
        public override TimeObservable GetTotalStepTime()
        {
            double acqTime = _T2.getValue(TimeUnits.msec);
            return new TimeObservable(acqTime * _nsteps + _settle.getValue(TimeUnits.msec), TimeUnits.msec);
        }

        /// <summary>
        /// Builds the pulse program as one string and sends it in one call. It then runs pulse init
        /// and the base start, and only then sends PSTART on its own with a 3000 timeout argument.
        /// This order means the program is loaded before the pulse logic starts.
        /// </summary>
        protected override void SendStartExptCommand(LabInstrument instrument)
        {

            StringBuilder scmd = new StringBuilder();
            ///I range
            scmd.Append(RemoteCommands.IRANGE((ushort)(InstrumentSettings.currentRangeIndex + 1)));
            scmd.Append("CEENAB 0" + RemoteCommands.DELIMITER);

            /// initialize/reset pulse logic
            scmd.Append("PLINIT" + RemoteCommands.DELIMITER);

            /// stop pulse logic
            scmd.Append("PLSTOP" + RemoteCommands.DELIMITER);

            /// 2 pulse
            scmd.Append("PPOINT 2" + RemoteCommands.DELIMITER);

            /// pulse limit is one step less than experiment total steps
            uint step = _nsteps - 1;
            // These are the integer levels sent to the instrument. In potentiostat mode they are
            // mV truncated by the int cast, so 12.7 mV becomes 12. In galvanostat mode they are
            // currents scaled to 2000 counts of the maximum current and rounded. Example: a 1 mA
            // maximum and I2 = 0.1 mA give 200.
            int v0 = 0;
            int v1 = 0;
            int v2 = 0;
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
            {
                 v0 = (int)_E1.getValue(VoltageUnits.mV);
                 v1 = (int)_E2.getValue(VoltageUnits.mV);
                 v2 = (int)_E3.getValue(VoltageUnits.mV);
                 double v3 = _E4.getValue(VoltageUnits.mV);

            }
            else
            {
                double current = InstrumentSettings.GetMaxCurrent();
                v0 = Utils.getRoundValue(_I1.getValue(CurrentUnits.mA) * 2000 / current);
                v1 = Utils.getRoundValue(_I2.getValue(CurrentUnits.mA) * 2000 / current); 
                v2 = Utils.getRoundValue(_I3.getValue(CurrentUnits.mA) * 2000 / current);
                int v3 = Utils.getRoundValue(_I4.getValue(CurrentUnits.mA) * 2000 / current);

            }


            scmd.Append (RemoteCommands.PSTEPS(v1) + RemoteCommands.DELIMITER);
            // One step gives a limit of 0, which is raised to 1 before PLIMIT is sent.
            if (step == 0)
                step = 1;

            scmd.Append(RemoteCommands.PLIMIT(step) + RemoteCommands.DELIMITER);

            /// Points
            scmd.Append(RemoteCommands.PDATAP(0, v0) + RemoteCommands.DELIMITER);
            // Point 1 is start + offset and point 2 is start + increment. These are the same two
            // half-period levels that CalculateVirtualForm produces for the first step.
            scmd.Append(RemoteCommands.PDATAP(1, v0 + v2) + RemoteCommands.DELIMITER);
            scmd.Append(RemoteCommands.PDATAP(2, v0 + v1) + RemoteCommands.DELIMITER);

             /// Increments
            if (_nsteps == 1)
            {
                scmd.Append("PINCRM 0 0 0 " + RemoteCommands.DELIMITER);
                scmd.Append("PINCRM 1 0 1" + RemoteCommands.DELIMITER);
                scmd.Append("PINCRM 2 0 1" + RemoteCommands.DELIMITER);
            }
            else
            {
                scmd.Append("PINCRM 0 0 0 " + RemoteCommands.DELIMITER);
                scmd.Append("PINCRM 1 1 0" + RemoteCommands.DELIMITER);
                scmd.Append("PINCRM 2 1 1" + RemoteCommands.DELIMITER);
            }

            // Point 0 holds for the settle time in microseconds divided by 4. Points 1 and 2 share
            // T2 in microseconds divided by 8. Example: T2 = 200 ms = 200000 us gives 25000.
            uint hold = (uint)(_settle.getValue(TimeUnits.usec) / 4);
            scmd.Append (RemoteCommands.PHOLDT(0, hold) + RemoteCommands.DELIMITER);
            hold = (uint)(_T2.getValue(TimeUnits.usec) / 8);
            scmd.Append (RemoteCommands.PHOLDT(1, hold) + RemoteCommands.DELIMITER);
            scmd.Append (RemoteCommands.PHOLDT(2, hold) + RemoteCommands.DELIMITER);
          // An extra delimiter separates the hold times from PLENDM, which closes the batch with
          // the terminator.
          scmd.Append(RemoteCommands.DELIMITER);

          scmd.Append("PLENDM 1" + RemoteCommands.TERMINATOR);
          SendAll(instrument, scmd.ToString(), true);

          RunPulseInit(instrument);
          base.SendStartExptCommand(instrument);

          //// now start the pulse logic
          scmd.Clear();
          scmd.Append(RemoteCommands.PSTART + " 0" + RemoteCommands.TERMINATOR);
          instrument.RunCommand(scmd.ToString(), false, 0, 3000);

        }

        protected override void SendStopExptCommand(LabInstrument instrument)
        {
            // Resetting the pulse logic comes before the base stop.
            String scmd = RemoteCommands.PLINIT;
            instrument.RunCommand(scmd, false, 0, 3000);
            base.SendStopExptCommand(instrument);

        }


        /// <summary>
        /// Takes the first ECInstrument in the list. Failed validation shows its message before the
        /// instrument is even looked for. A missing instrument or link returns without a message. A
        /// virtual link is handed to VirtualRun. Otherwise SendStopExptCommand runs in finally, so
        /// the pulse logic is reset even when data processing throws. The outer catch reports any
        /// exception in a message box.
        /// </summary>
        protected override void Run(List<LabInstrument> instrumentList, LabControl parentCtl, BackgroundWorker worker)
        {
            try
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
                string str = string.Empty;
                if (!CheckParametersValidity(out str))
                {
                    Utils.Message(str);
                    return;

                }
                if (instrument == null)
                    return;
                ComLink link = instrument.ActiveLink;
                if (link == null)
                    return;

                if (link is ECVirtualLink)
                {


                    ECVirtualLink vlink = (ECVirtualLink)link;
                    VirtualRun(vlink, instrumentList, parentCtl, worker);

                    return;
                }


                base.Run(instrumentList, parentCtl, worker);

                ClearData();

                TimeObservable acqTime = new TimeObservable();
                TimeObservable elapsedTime = (_elapsedTime.Clone() as TimeObservable);
                // Burst mode uses the stored duration, and normal mode recomputes it. Both come
                // from GetTotalStepTime unless the parameters changed in between.
                if (BurstMode)
                {

                    acqTime = _duration;

                }


                else
                {
                    acqTime = GetTotalStepTime();

                }

                instrument.BurstMode = BurstMode;
                // The instrument runs in burst mode only when both BurstMode and _bClippedTime are
                // true.
                if (!_bClippedTime)
                    instrument.BurstMode = false;
                try
                {
                    SendStartExptCommand(instrument);

                    CommonDataProcessing(instrument, elapsedTime, acqTime, worker, WaveType.ePulse);
                }
                finally
                {
                    SendStopExptCommand(instrument);
                }
         
            }
            catch (Exception ex)
            {
                Utils.Message(ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        

        /// <summary>
        /// Adds nothing to the base post-processing.
        /// </summary>
        protected override List<LabDataBlob> PostProcessing()
        {
            return base.PostProcessing();
        }


       
        /// <summary>
        /// Returns the simulated potential in mV for time dTime in microseconds, for either
        /// feedback type. Before settle the output is E1. In step n it is E1 + E3 + n·E2 for the
        /// first half of T2, then E1 + (n+1)·E2. After the last step it returns to E1. Example:
        /// settle 0, T2 = 200000 us, E1 = 0, E2 = 100, E3 = 250. At 50000 the output is 250, at
        /// 150000 it is 100, and at 250000 it is 350.
        /// </summary>
        public override StandardObservable CalculateVirtualForm(eFeedbackType etype, double dTime)
        {
            VoltageObservable output = new VoltageObservable();
            double settle = _settle.getValue(TimeUnits.usec);
            double T2 = this._T2.getValue(TimeUnits.usec);
            double E1 = this._E1.getValue(VoltageUnits.mV);
            double E2 = this._E2.getValue(VoltageUnits.mV);
            double E3 = this._E3.getValue(VoltageUnits.mV);

            double tdur = T2;
            output.Value = E1;
            output.Unit = VoltageUnits.mV;
            int cstep = 0;

            // Before settle the quotient is negative and the cast truncates toward zero. The first
            // branch handles that time range, so cstep is not used there.
            cstep = (int)((dTime - settle) / tdur);


            if (dTime < settle)
            {
                output.Value = E1;

            }
            else if (cstep < _nsteps && dTime >= settle + cstep * tdur && dTime <= settle + cstep * tdur + tdur / 2)
            {
                output.Value = E1 + E3 + cstep * E2;

            }
            else if (cstep < _nsteps && dTime > settle + cstep * tdur + tdur / 2 && dTime <= settle + (cstep + 1) * tdur)
            {
                output.Value = E1 + (cstep + 1) * E2;
            }

            return output;
        }
       



    }
}
