/*
 * Defines a differential pulse experiment that runs in either potentiostat mode (E1–E4) or
 * galvanostat mode (I1–I4) and is edited through a property grid. Each parameter setter ends in
 * UpdateParameters, which derives the step count from start, step and final values, snaps the
 * final value onto the step grid and recomputes the duration. When a run starts, the parameters
 * are checked, then a pulse table is sent to the instrument, data is collected, and the stop
 * sequence is sent afterwards. With a virtual link, the expected waveform comes from
 * CalculateVirtualForm instead. The parameters are serialized by name, and the step count is
 * rebuilt on load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NORRELIXInstrumentPool;
using System.Runtime.Serialization;
using ECUtilLib;
using System.Windows.Forms;
using System.ComponentModel;
namespace DorviDor
{
    [Serializable]
    public class ECDifferentialPulse : ECBuiltinExpt, IPulse, IDataErrorInfo
    {
        /// <summary>
        /// Edge markers and the edge lists below are only reset in Preprocessing; no other method
        /// in this class reads or writes them.
        /// </summary>
        private bool bInitEdgeMarker = false;
        private bool bCurrentEdgeMarker = false;

        private ECDataPoint DataPoint = new ECDataPoint();
        /// <summary>
        /// Set in Preprocessing from the sign of E2: rising for a positive step and falling
        /// otherwise, including a zero step.
        /// </summary>
        private EdgesType eFirstEdge = EdgesType.eUnknown;
        private List<ECDataPoint> FirstEdgeList = new List<ECDataPoint>();

        private List<ECDataPoint> SecondEdgeList = new List<ECDataPoint>();

        /// <summary>
        /// Sampling time; the Ts setter keeps it no longer than either T2 or T3 and not negative.
        /// </summary>
        private TimeObservable _Ts = new TimeObservable(10.0, TimeUnits.msec);

        /// <summary>
        /// T2 is the length of the high (V1+V4 based) part of each period and T3 the length of the
        /// stepped part; one period lasts T2+T3.
        /// </summary>
        private TimeObservable _T2 = new TimeObservable(200.0, TimeUnits.msec);
        private TimeObservable _T3 = new TimeObservable(200.0, TimeUnits.msec);

        /// <summary>
        /// E1 is the start level, E2 the signed step, E3 the final level (snapped by
        /// UpdateParameters) and E4 the amplitude added during T2.
        /// </summary>
        private VoltageObservable _E1 = new VoltageObservable(0.0, VoltageUnits.V);
        /// <summary>
        /// The current counterparts of E1–E4, used when the control loop is in galvanostat mode;
        /// each setter checks them against the instrument's current range.
        /// </summary>
        private CurrentObservable _I1 = new CurrentObservable(0.1, CurrentUnits.mA);


        private VoltageObservable _E2 = new VoltageObservable(20.0, VoltageUnits.mV);
        private CurrentObservable _I2 = new CurrentObservable(0.1, CurrentUnits.mA);


        private VoltageObservable _E3 = new VoltageObservable(400.0, VoltageUnits.mV);
        private CurrentObservable _I3 = new CurrentObservable(1.0, CurrentUnits.mA);

        private VoltageObservable _E4 = new VoltageObservable(100.0, VoltageUnits.mV);
        private CurrentObservable _I4 = new CurrentObservable(0.2, CurrentUnits.mA);

        /// <summary>
        /// Not serialized; in potentiostat or galvanostat mode, UpdateParameters recomputes it from
        /// the start, step and final values, so 8 only lasts until then.
        /// </summary>
        private uint _nsteps = 8;


        /// <summary>
        /// Read-only in the grid; the setter ignores 0, and in either feedback mode the
        /// UpdateParameters call then overwrites the assigned count with the one derived from the
        /// range.
        /// </summary>
        [Category("EC Parameters"), Description("The number of steps to perform."),ReadOnly(true),RefreshProperties(RefreshProperties.All)]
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
        /// The title is set before CommonInit so the observables and the feedback-mode refresh run
        /// with it in place.
        /// </summary>
        public ECDifferentialPulse()
        {
            _title = "Differential Pulse Experiment";
            CommonInit();
        }

        /// <summary>
        /// Restores the fields saved by GetObjectData under the same keys; CommonInit runs last so
        /// that UpdateFeedbackMode and UpdateParameters rebuild the step count and duration from
        /// the loaded values.
        /// </summary>
        protected ECDifferentialPulse(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            _T2 = (TimeObservable)info.GetValue("T2", typeof(TimeObservable));
            _T3 = (TimeObservable)info.GetValue("T3", typeof(TimeObservable));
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
                _Ts = new TimeObservable(10.0, TimeUnits.msec);
            }
            CommonInit();
        }

        /// <summary>
        /// Validates one named parameter for the grid and for CheckParametersValidity. The I1/I2/I3
        /// branch checks the current range on the passed value, then checks the sign rule on the
        /// stored fields: the sign of (I3 − I1) must equal the sign of I2. For example, I1=0.1,
        /// I2=0.1 and I3=1.0 mA pass, while I2 = −0.1 fails. Names with no branch return false with
        /// an empty message.
        /// </summary>
        public override bool CheckParameterValidity(object param, string paramName, out string str)
        { 
                str = string.Empty;
                if(paramName == "I1")
                {
                    if (!InstrumentSettings.CheckCurrentRange((CurrentObservable)param))
                    {
                        str = paramName + " is not in the current range";
                        return false;
                    }	
					if(Math.Sign(_I3.getValue(CurrentUnits.mA) - I1.getValue(CurrentUnits.mA))!= Math.Sign(_I2.getValue(CurrentUnits.mA)))
					{
						str = "mutually exclusive parameters: I1,I2,I3";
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
					if(Math.Sign(_I3.getValue(CurrentUnits.mA) - I1.getValue(CurrentUnits.mA))!= Math.Sign(_I2.getValue(CurrentUnits.mA)))
					{
						str = "mutually exclusive parameters: I1,I2,I3";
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
					if(Math.Sign(_I3.getValue(CurrentUnits.mA) - I1.getValue(CurrentUnits.mA))!= Math.Sign(_I2.getValue(CurrentUnits.mA)))
					{
						str = "mutually exclusive parameters: I1,I2,I3";
						return false;
					}
                	return true;
                }
				else if(paramName=="E1" || paramName=="E2" || paramName=="E3")
				{
					if(Math.Sign(_E3.getValue(VoltageUnits.mV)- E1.getValue(VoltageUnits.mV)) != Math.Sign(_E2.getValue(VoltageUnits.mV)))
					{
						str = "mutually exclusive parameters: E1,E2,E3";
						return false;
					}
					return true;
				}                
				return false;   	
        }
      
		/// <summary>
		/// Gathers every failure message, separated by newlines, for the current feedback mode;
		/// feedback modes other than potentiostat and galvanostat pass without checks.
		/// </summary>
		public override bool CheckParametersValidity(out string param)
		{
			bool bValid = true;
            param = string.Empty;
            string str = string.Empty;
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
			{
				// A single "E1" check is enough because the E branch covers the E1/E2/E3 relation
				// as a whole.
				if(!CheckParameterValidity(E1,"E1",out str))	
				{
					bValid = false;
					param = param + str + "\n";
				}
				return bValid;
			}
			if(InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode)
			{
				// All three current checks run without short-circuiting, so one bad sign relation
				// can add the same message up to three times.
				if(!CheckParameterValidity(I1,"I1",out str))	
				{
					bValid = false;
					param = param + str + "\n";
				}
				if(!CheckParameterValidity(I2,"I2",out str))	
				{
					bValid = false;
					param = param + str + "\n";
				}
				if(!CheckParameterValidity(I3,"I3",out str))	
				{
					bValid = false;
					param = param + str + "\n";
				}
			}
			return bValid;
		}

        /// <summary>
        /// Registers the observables that can be plotted against time: calculated potential and
        /// current, plus sampled potential, current and differential current. Every sampled one
        /// takes its edges from the E observable tag.
        /// </summary>
        protected override void CommonInit()
        {
            base.CommonInit();
            CalculatedFormObservableInfo potential = new CalculatedFormObservableInfo(ObservableState.UserSelectable, ObservableTag.CALC_E, ObservableType.Voltage, VoltageUnits.V, typeof(double), AxisType.eXTime, ObservableInfoType.Calculated, "Calculated Potential");
            RegisterObservable(potential);

            CalculatedFormObservableInfo current = new CalculatedFormObservableInfo(ObservableState.UserSelectable, ObservableTag.CALC_I, ObservableType.Current, CurrentUnits.A, typeof(double), AxisType.eXTime, ObservableInfoType.Calculated, "Calculated Current"); 
            RegisterObservable(current);

            SampledDifferentialPulseObservableInfo sampledPotential = new SampledDifferentialPulseObservableInfo(ObservableState.UserSelectable, ObservableTag.E_SAMPLED, ObservableTag.E, ObservableType.Voltage, VoltageUnits.V, typeof(double), AxisType.eXTime, ObservableInfoType.Sampled, "");
            sampledPotential.EdgeObservableTag = ObservableTag.E;
            RegisterObservable(sampledPotential);

            SampledDifferentialPulseObservableInfo sampledCurrent = new SampledDifferentialPulseObservableInfo(ObservableState.UserSelectable, ObservableTag.I_SAMPLED, ObservableTag.I, ObservableType.Current, CurrentUnits.A, typeof(double), AxisType.eXTime, ObservableInfoType.Sampled, "");
            sampledCurrent.EdgeObservableTag = ObservableTag.E;
            RegisterObservable(sampledCurrent);
            SampledDifferentialPulseObservableInfo sampledDiffCurrent = new SampledDifferentialPulseObservableInfo(ObservableState.UserSelectable, ObservableTag.I_SAMPLED_DIFF, ObservableTag.I, ObservableType.Current, CurrentUnits.A, typeof(double), AxisType.eXTime, ObservableInfoType.Sampled, "");
            sampledDiffCurrent.EdgeObservableTag = ObservableTag.E; 
            RegisterObservable(sampledDiffCurrent);
 
            _shortName = "dp";

            // Shows the parameter set that matches the instrument's present feedback mode; this
            // also triggers UpdateParameters.
            UpdateFeedbackMode(_instrumentSettings.ControlLoopSettings.feedbacktype);
        }

        /// <summary>
        /// The keys must match the ones read in the deserializing constructor; _nsteps is not
        /// written because it is derived.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("T2", _T2);
            info.AddValue("T3", _T3);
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
            return "Differential  Pulse";
        }

        /// <summary>
        /// Only one set of levels is browsable at a time: I1–I4 in galvanostat mode, E1–E4 in
        /// potentiostat mode, and neither in other modes. The recompute afterwards uses the
        /// mode-specific branch of UpdateParameters.
        /// </summary>
        public override void UpdateFeedbackMode(eFeedbackType feedbackType)
        {
            AttributeHelper.SetBrowsable(this, "I1", feedbackType == eFeedbackType.eGalvanostatMode);
            AttributeHelper.SetBrowsable(this, "I2", feedbackType == eFeedbackType.eGalvanostatMode);
            AttributeHelper.SetBrowsable(this, "I3", feedbackType == eFeedbackType.eGalvanostatMode);
            AttributeHelper.SetBrowsable(this, "I4", feedbackType == eFeedbackType.eGalvanostatMode);
            AttributeHelper.SetBrowsable(this, "E1", feedbackType == eFeedbackType.ePotentiostatMode);
            AttributeHelper.SetBrowsable(this, "E2", feedbackType == eFeedbackType.ePotentiostatMode);
            AttributeHelper.SetBrowsable(this, "E3", feedbackType == eFeedbackType.ePotentiostatMode);
            AttributeHelper.SetBrowsable(this, "E4", feedbackType == eFeedbackType.ePotentiostatMode);
            base.UpdateFeedbackMode(feedbackType);
            UpdateParameters();
        }

        /// <summary>
        /// Clamps the sampling time in order: first to T2, then to T3, then up to zero. With
        /// T2=200, T3=50 and a requested 100 ms, the value passes the T2 check but is replaced by a
        /// clone of T3 (50 ms).
        /// </summary>
        [Category("EC Parameters"), Description("Ts interval"), DisplayName("Ts Interval"), RefreshProperties(RefreshProperties.All)]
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
                    // A clone is stored so that Ts does not share an instance with T2; a later
                    // change to one object does not move the other.
                    _Ts = (TimeObservable)T2.Clone();
                }
                else
                {
                    _Ts = value;
                }
				if(_Ts.getValue(TimeUnits.usec) > _T3.getValue(TimeUnits.usec))
				{
					_Ts = (TimeObservable)T3.Clone();
				}
				
                if (Ts.Value < 0.0)
                {
                    _Ts.Value = 0.0d;
                }
                UpdateParameters();
            }
        }

        /// <summary>
        /// Changing the period goes through the Ts property rather than the field when Ts must
        /// shrink, so the full clamp chain runs and UpdateParameters is called twice.
        /// </summary>
        [Category("EC Parameters"), Description("T2 Pulse Period"), DisplayName("T2 Interval"), RefreshProperties(RefreshProperties.All)]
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
        /// Same pattern as T2: shrinking T3 below Ts pulls Ts down through its setter.
        /// </summary>
        [Category("EC Parameters"), Description("T3 Pulse Width"), DisplayName("T3 Interval"), RefreshProperties(RefreshProperties.All)]
        public TimeObservable T3
        {
            get
            {
                return _T3;
            }
            set
            {
                _T3 = value;
                if (_Ts.getValue(TimeUnits.usec) > _T3.getValue(TimeUnits.usec))
                {
                    Ts = (TimeObservable)T3.Clone();
                }
                UpdateParameters();
            }
        }

        /// <summary>
        /// The setter never stores value into _E1 itself; it hands both value and the current E1
        /// object to SetVoltageLimits and reports a limited value when that returns false. The
        /// recompute runs either way.
        /// </summary>
        [Category("EC Parameters"), Description("E1 Initial Potential"), Browsable(true), DisplayName("E1 Potential")]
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
        /// An out-of-range current is rejected: the old value is kept, a message is shown, and no
        /// recompute happens.
        /// </summary>
        [Category("EC Parameters"), Description("I1 Current"), Browsable(false), DisplayName("I1 Current"), RefreshProperties(RefreshProperties.All)]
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
						return;
					}							string str = value.Value.ToString() + value.Unit.ToString() + " is not in the current range";
						Utils.Message(str);
            }
        }

        /// <summary>
        /// Handled like E1; the sign of E2 sets the sweep direction that UpdateParameters and
        /// CheckParameterValidity compare against E3 − E1.
        /// </summary>
        [Category("EC Parameters"), Description("E2 Step Size Potential"), Browsable(true), DisplayName("E2 Potential")]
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

        [Category("EC Parameters"), Description("I2 Current"), Browsable(false), DisplayName("I2 Current"), RefreshProperties(RefreshProperties.All)]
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
						_I2 = value;
						UpdateParameters();
						return;
					}							string str = value.Value.ToString() + value.Unit.ToString() + " is not in the current range";
						Utils.Message(str);
            }
        }

        /// <summary>
        /// Handled like E1; UpdateParameters may then move E3 onto the nearest whole step from E1.
        /// </summary>
        [Category("EC Parameters"), Description("E3 Final Potential"), Browsable(true), DisplayName("E3 Potential")]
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

        [Category("EC Parameters"), Description("I3 Current"), Browsable(false), DisplayName("I3 Current"), RefreshProperties(RefreshProperties.All)]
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
						return;
					}							string str = value.Value.ToString() + value.Unit.ToString() + " is not in the current range";
						Utils.Message(str);
            }
        }

        /// <summary>
        /// Handled like E1; E4 is added to the start level for the T2 part of each period in both
        /// the instrument table and the virtual waveform.
        /// </summary>
        [Category("EC Parameters"), Description("E4 Pulse Amplitude"), Browsable(true), DisplayName("E4 Potential")]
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
        /// I4 is range-checked here like I1–I3, but it has no branch in CheckParameterValidity.
        /// </summary>
        [Category("EC Parameters"), Description("I4 Current"), Browsable(false), DisplayName("I4 Current"), RefreshProperties(RefreshProperties.All)]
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
						return;
					}							string str = value.Value.ToString() + value.Unit.ToString() + " is not in the current range";
						Utils.Message(str);
            }
        }


        #region IDataErrorInfo Members
		///IDataErrorInfo, show error in PropertyGridEx.
        string IDataErrorInfo.Error
        {
            // Null reports no object-level error, so the grid only shows the per-property messages
            // from the indexer.
            get { return null; }
        }

        /// <summary>
        /// The grid calls this per property; it returns the validation message, or null when the
        /// property is valid or has no check.
        /// </summary>
        string IDataErrorInfo.this[string columnName]
        {
            get 
            {
                string str=string.Empty;
                if(columnName == "I1")
                {
                    if(!CheckParameterValidity(_I1,"I1",out str))
                    {
                        return str;
                    }
                }
                else if(columnName == "I2")
                {
					if(!CheckParameterValidity(_I2,"I2",out str))
                    {
                        return str;
                    }
                }
                else if(columnName =="I3")
                {
					if(!CheckParameterValidity(_I3,"I3",out str))
                    {
                        return str;
                    } 
                }
                else if(columnName == "I4")
                {
					if(!CheckParameterValidity(_I4,"I4",out str))
                    {
                        return str;
                    }    
                }
				else if(columnName == "E1"||columnName == "E2" ||columnName == "E3")
				{
					// Null is passed because the E branch of CheckParameterValidity reads only the
					// stored E fields.
					if(!CheckParameterValidity(null,columnName,out str))
                    {
                        return str;
                    }  
				}
                return null; 
            }
        }

        #endregion

        /// <summary>
        /// The IPulse members give the sampling time and edge type to code outside this class.
        /// </summary>
        public LabObservable GetTs()
        {
            return _Ts;
        }

        public EdgesType GetEdgeType()
        {
            // Always rising, independent of the eFirstEdge value that Preprocessing computes from
            // the sign of E2.
            return EdgesType.eRising;
        }

        [Category("General"), Description("The title of the current experiment.")]
        public override string Title
        {
            get
            {
                return _title;
            }
            set
            {
                _title = value;
                // The parent control is told about the change so it can show the new title.
                UpdateParentControl(this);
            }
        } 

        protected override void UpdateParameters()
        {
			
			if(InstrumentSettings.ControlLoopSettings.feedbacktype ==eFeedbackType.ePotentiostatMode)
			{
				// A step whose sign disagrees with the range would give a negative count; leaving
				// early skips the duration recompute and the base update.
				if(Math.Sign(_E3.getValue(VoltageUnits.mV)- E1.getValue(VoltageUnits.mV)) != Math.Sign(_E2.getValue(VoltageUnits.mV)))
                {
                    // it will be caught in the parameter editor
                    _duration.Value = 0.0; // illegal value for comparison
                    return;
                }
				LabUnits eUnits = _E3.Unit;
                _nsteps = (uint)((_E3.getValue(VoltageUnits.mV) - _E1.getValue(VoltageUnits.mV)) / _E2.getValue(VoltageUnits.mV)+0.5);
                _E3.Value = _E1.getValue(VoltageUnits.mV) + _E2.getValue(VoltageUnits.mV) * _nsteps;
                _E3.Unit = VoltageUnits.mV;
                _E3.ConvertTo(eUnits);
				
			
			}
			else if(InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode)
			{
				
            	if (Math.Sign(_I3.getValue(CurrentUnits.mA) - _I1.getValue(CurrentUnits.mA)) != Math.Sign(_I2.getValue(CurrentUnits.mA)))
            	{
                    // it will be caught in the parameter editor
                    _duration.Value = 0.0; // illegal value for comparison
                    return;
            	}
                LabUnits eUnits = _I3.Unit;
                _nsteps = (uint)((_I3.getValue(CurrentUnits.mA) -  _I1.getValue(CurrentUnits.mA)) / _I2.getValue(CurrentUnits.mA) + 0.5);
                _I3.Value =  _I1.getValue(CurrentUnits.mA) + _I2.getValue(CurrentUnits.mA) * _nsteps;
                _I3.Unit = CurrentUnits.mA;
                _I3.ConvertTo(eUnits);       
			}

            // Runs in every feedback mode, so in other modes the duration uses whatever _nsteps
            // already holds.
            _duration = GetTotalStepTime();

            base.UpdateParameters();
        }

        /// <summary>
        /// Duration is nsteps periods plus the settle time. With T2=T3=200 ms and 20 steps, that is
        /// 400·20 = 8000 ms plus the settle time.
        /// </summary>
        public override TimeObservable GetTotalStepTime()
        {
            double Tpulse = _T2.getValue(TimeUnits.msec) + _T3.getValue(TimeUnits.msec); // in msec
            double total_time = Tpulse * _nsteps + _settle.getValue(TimeUnits.msec);
            TimeObservable dur = new TimeObservable(total_time, TimeUnits.msec);
            return dur;
        }

        /// <summary>
        /// Builds one batch of pulse-table commands, sends it, then initializes the pulse engine,
        /// runs the base start, and starts the engine with PSTART 0 as a separate command with a
        /// 3000 timeout. Table entries are: 0 holds V1 for the settle time, 1 holds V1+V4 for T2,
        /// and 2 holds V1+V2 for T3.
        /// </summary>
        protected override void SendStartExptCommand(LabInstrument instrument)
        {
            StringBuilder cmd = new StringBuilder();

            // The instrument's range index is one-based here, while currentRangeIndex is
            // zero-based.
            cmd.Append(RemoteCommands.IRANGE((ushort)(InstrumentSettings.currentRangeIndex + 1)));

            cmd.Append("CEENAB 0");
            cmd.Append(RemoteCommands.DELIMITER);
            cmd.Append("PLINIT");
            cmd.Append(RemoteCommands.DELIMITER);
            cmd.Append("PLSTOP");
            cmd.Append(RemoteCommands.DELIMITER);
            cmd.Append("PPOINT 2");
            cmd.Append(RemoteCommands.DELIMITER);

            // The loop limit counts repeats after the first period, so it is one less than the
            // step count.
            uint plend = _nsteps - 1;
            int V1 = 0;
			int V2 = 0;
        	int V3 = 0;
			int V4 = 0;
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
			{
				// Potentials are sent as whole millivolts; the int cast truncates toward zero, so
				// 20.7 mV goes out as 20.
				V1 = (int)E1.getValue(VoltageUnits.mV);
	            V2 = (int)E2.getValue(VoltageUnits.mV);
	            V3 = (int)E3.getValue(VoltageUnits.mV);
				V4 = (int)E4.getValue(VoltageUnits.mV);
			}
			else
			{
				// Currents are sent as a fraction of full scale times 2000 and rounded; if
				// GetMaxCurrent returned 1.0, I1 = 0.1 mA would map to 200.
				double dmax = InstrumentSettings.GetMaxCurrent();
				V1 = Utils.getRoundValue((I1.getValue(CurrentUnits.mA)*2000/dmax));
	            V2 = Utils.getRoundValue((I2.getValue(CurrentUnits.mA)*2000/dmax));
	            V3 = Utils.getRoundValue((I3.getValue(CurrentUnits.mA)*2000/dmax));
				V4 = Utils.getRoundValue((I4.getValue(CurrentUnits.mA)*2000/dmax));
			}
            cmd.Append(RemoteCommands.PSTEPS(V2)); ///VSTEP
            cmd.Append(RemoteCommands.DELIMITER);
            // The limit is raised to 1 when there is one step, so the limit command never receives
            // zero.
            if (plend == 0)   ///just for normal waveform
                plend = 1;
            cmd.Append(RemoteCommands.PLIMIT(plend));
            cmd.Append(RemoteCommands.DELIMITER);
            cmd.Append(RemoteCommands.PDATAP(0, V1)); ///VINIT
            cmd.Append(RemoteCommands.DELIMITER);
            cmd.Append(RemoteCommands.PDATAP(1, V1 + V4)); //V_HIGH
            cmd.Append(RemoteCommands.DELIMITER);
            cmd.Append(RemoteCommands.PDATAP(2, V1 + V2));
            cmd.Append(RemoteCommands.DELIMITER);
            // With one step, entries 1 and 2 get a different increment pattern than in the
            // multi-step case.
            if (_nsteps == 1) //just for normal waveform
            {
                cmd.Append("PINCRM 0 0 0 "); //PLIMIT and PureTime are always 0
                cmd.Append(RemoteCommands.DELIMITER);
                cmd.Append("PINCRM 1 0 1");
                cmd.Append(RemoteCommands.DELIMITER);
                cmd.Append("PINCRM 2 0 1");
                cmd.Append(RemoteCommands.DELIMITER);
            }
            else					//normal case
            {
                cmd.Append("PINCRM 0 0 0 ");//PLIMIT and PureTime are always 0
                cmd.Append(RemoteCommands.DELIMITER);
                cmd.Append("PINCRM 1 1 0");
                cmd.Append(RemoteCommands.DELIMITER);
                cmd.Append("PINCRM 2 1 1");
                cmd.Append(RemoteCommands.DELIMITER);
            }
            // Hold times are sent in units of 4 µs; for example, T2 = 200 ms = 200000 µs becomes
            // 50000.
            cmd.Append(RemoteCommands.PHOLDT(0, (uint)(_settle.getValue(TimeUnits.usec) / 4.0)));
            cmd.Append(RemoteCommands.DELIMITER);
            cmd.Append(RemoteCommands.PHOLDT(1, (uint)(_T2.getValue(TimeUnits.usec) / 4.0)));
            cmd.Append(RemoteCommands.DELIMITER);
            cmd.Append(RemoteCommands.PHOLDT(2, (uint)(_T3.getValue(TimeUnits.usec) / 4.0)));
            cmd.Append(RemoteCommands.DELIMITER);
            cmd.Append("PLENDM 1");//set the last elem to output then stop

            cmd.Append(RemoteCommands.TERMINATOR); 
            // The table must reach the instrument before RunPulseInit and PSTART, which act on it.
            SendAll(instrument, cmd.ToString(), true);

            RunPulseInit(instrument); //PLINIT
            base.SendStartExptCommand(instrument);
            cmd.Clear();
            cmd.Append(RemoteCommands.PSTART + " 0");
            cmd.Append(RemoteCommands.TERMINATOR);
            instrument.RunCommand(cmd.ToString(), false, 0, 3000);
        }

      
        /// <summary>
        /// Resets the pulse engine before the base stop sequence; Run calls this from a finally
        /// block so it follows every started run.
        /// </summary>
        protected override void SendStopExptCommand(LabInstrument instrument)
        {

            instrument.RunCommand(RemoteCommands.PLINIT, false, 0, 3000); //PLINIT

            base.SendStopExptCommand(instrument);
        }

        /// <summary>
        /// Runs before data collection and clears the edge state left by a previous run.
        /// </summary>
        protected override void Preprocessing()
        {
            bInitEdgeMarker = false;
            bCurrentEdgeMarker = false;

            if(_E2.Value>0)
                eFirstEdge = EdgesType.eRising;
            else
                eFirstEdge = EdgesType.eFalling;
            FirstEdgeList.Clear();
            SecondEdgeList.Clear();
 
        }



        protected override void Processing(LabDataBlob blob, LabDataPoint point)
        {
            base.Processing(blob, point);

        }

        protected override List<LabDataBlob> PostProcessing()
        {
            return base.PostProcessing();
        }

        /// <summary>
        /// Looks for the first ECInstrument in the list. Parameter checks come first and show a
        /// message without running. No instrument or no active link ends the run silently, and a
        /// virtual link is routed to VirtualRun.
        /// </summary>
        protected override void Run(List<LabInstrument> instrumentList, LabControl parentCtl, BackgroundWorker worker)
        {
            try
            {
            ECInstrument Instrument = null;
            foreach (var inst in instrumentList)
            {
                if (inst is ECInstrument)
                {
                    Instrument = (ECInstrument)inst;
                    break;
                }
            }
                
            string msg = string.Empty;
			if(!CheckParametersValidity(out msg))
			{
				Utils.Message(msg);
				return;
			}
            if (Instrument == null)
                return;
            ComLink link = Instrument.ActiveLink;
            if (link == null) return;
            if (link is ECVirtualLink)
            {
                ECVirtualLink vlink = (ECVirtualLink)link;
                VirtualRun(vlink, instrumentList, parentCtl, worker);
                return;
            }
            base.Run(instrumentList, parentCtl, worker);
            // Data is cleared after the base run setup and before the start time is copied from
            // _elapsedTime.
            ClearData();

            TimeObservable totalTime = GetTotalStepTime();
            TimeObservable localStartTime = this._elapsedTime.Clone() as TimeObservable;

            // In burst mode the acquisition length is the stored duration instead of nsteps
            // periods plus the settle time.
            if (this.BurstMode)
            {
                totalTime = _duration; // Total burst time
            }
            Instrument.BurstMode = this.BurstMode;
            // Burst mode reaches the instrument only when _bClippedTime is set.
            if (!_bClippedTime)
                Instrument.BurstMode = false;
            try
            {
                SendStartExptCommand(Instrument);
			
                CommonDataProcessing(Instrument, localStartTime, totalTime, worker, WaveType.ePulse);
            }
            finally
            {
                // Runs even if starting or data processing throws, so the pulse engine is always
                // reset; the outer catch then shows the exception text in an error box.
                SendStopExptCommand(Instrument);
            }
			}catch(Exception ex){Utils.Message(ex.Message,MessageBoxButtons.OK,MessageBoxIcon.Error);}
      }


        /// <summary>
        /// An overload rather than an override; it always returns true, and nothing in this class
        /// calls it.
        /// </summary>
        protected bool PostProcessing(BackgroundWorker worker)
        {
            return true;
        }

        /// <summary>
        /// Gives the expected potential in mV at dTime, measured in microseconds like the settle
        /// time and the periods. etype is not read, and the E values are used in every mode.
        /// Example: settle 0, T2=T3=200 ms, E1=0, E2=20, E4=100; at dTime=450000 µs, iReg=1 falls
        /// in the T2 part and gives 0+100+20 = 120 mV. At 650000 µs the result is 0 + 2·20 = 40 mV.
        /// </summary>
        public override StandardObservable CalculateVirtualForm(eFeedbackType etype,double dTime)
		{
			VoltageObservable ret= new VoltageObservable();
			double settleTime = _settle.getValue( TimeUnits.usec);
			double T2Time=_T2.getValue(TimeUnits.usec);
			double T3Time= _T3.getValue(TimeUnits.usec);
			double V1 = _E1.getValue(VoltageUnits.mV);
            double V2 = _E2.getValue(VoltageUnits.mV);
            double V3 = _E3.getValue(VoltageUnits.mV);
			double V4 = _E4.getValue(VoltageUnits.mV)	;
			double Tpulse = T2Time + T3Time;
			ret.Value=V1;
			ret.Unit=VoltageUnits.mV;
			// The division is truncated toward zero, so times shortly before the settle time end
			// give iReg 0; the dTime >= settle test keeps those at V1.
			int iReg = (int)((dTime-settleTime)/Tpulse);
			if(iReg<_nsteps && dTime>=settleTime+iReg*Tpulse && dTime<=settleTime+iReg*Tpulse+T2Time)
			{
				ret.Value=V1+V4+iReg*V2;
			}
			else if(iReg<_nsteps && dTime>=settleTime+iReg*Tpulse+T2Time && dTime<=settleTime+iReg*Tpulse+T2Time+T3Time)
			{
				ret.Value=V1 +(iReg+1)*V2;
			}
			// Before the settle time ends and after the last step, the value stays at V1.
			return ret;
		} 
    }
}
