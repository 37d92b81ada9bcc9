/*
 * Describes a current-sampled (Tast) polarography staircase experiment: the class holds the start,
 * step and end potentials (E1–E3) or currents (I1–I3), the step time T2 and the sampling interval
 * Ts. Property setters and UpdateFeedbackMode funnel into UpdateParameters, which derives the step
 * count, snaps the end value onto the staircase and recomputes the duration. Run validates the
 * parameters and then either simulates the run on a virtual link, where CalculateVirtualForm gives
 * the staircase, or sends the setup, start and stop commands to a real instrument. Serialization
 * stores the same eight parameters under fixed keys, and both constructors finish with CommonInit.
 */
#region Using Directives

using ECUtilLib;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Forms;
using NORRELIXInstrumentPool;
using System.Text;
using System.Runtime.Serialization;

#endregion

namespace DorviDor
{
	/// <summary>
	/// Class describing the current sampled (Tast) polarography experiment.
	/// </summary>
	[Serializable]
	public class ECTast : ECBuiltinExpt, IPulse, IDataErrorInfo
	{
		#region IDataErrorInfo Members

		/// <summary>
		/// Always null, so the property grid reports errors only per column, through the indexer
		/// below.
		/// </summary>
		string IDataErrorInfo.Error
		{
			get { return null; }
		}

		/// <summary>
		/// A null return means the column is valid or is not one of the six checked names.
		/// </summary>
		string IDataErrorInfo.this[string columnName]
		{
			get
			{
				string strError = string.Empty;
				if (columnName == "I1")
				{
					if (!CheckParameterValidity(I1, "I1", out strError))
						return strError;
				}
				else if (columnName == "I2")
				{
					if (!CheckParameterValidity(I2, "I2", out strError))
						return strError;
				}
				else if (columnName == "I3")
				{
					if (!CheckParameterValidity(I3, "I3", out strError))
						return strError;
				}
				else if (columnName == "E1" || columnName == "E2" || columnName == "E3")
				{
					// The potential check reads the stored E fields, so the null argument is
					// ignored there.
					if (!CheckParameterValidity(null, columnName, out strError))
						return strError;
				}
				return null;
			}
		}
		#endregion

		#region IPulse Members

		/// <summary>
		/// Returns the same object as the Ts property, not a copy.
		/// </summary>
		public LabObservable GetTs()
		{
			return _Ts;
		}

		public EdgesType GetEdgeType()
		{
			// A zero step (E2) counts as falling.
			if (_E2.Value > 0)
				return EdgesType.eRising;
			else
				return EdgesType.eFalling;
		}
		#endregion

		#region Private Member Variables

		/// <summary>
		/// These edge flags and eNeededEdge are reset by Preprocessing before each run.
		/// </summary>
		private bool bInitEdgeMarker = false;
		private bool bCurrentEdgeMarker = false;
		private bool bFirstEdge = true;

		private EdgesType eNeededEdge = EdgesType.eUnknown;
		
		private TimeObservable _Ts = new TimeObservable(10, TimeUnits.msec);
		private TimeObservable _T2 = new TimeObservable(300, TimeUnits.msec);
		private VoltageObservable _E1 = new VoltageObservable(0, VoltageUnits.mV);
		private CurrentObservable _I1 = new CurrentObservable(0, CurrentUnits.mA);
		/// <summary>
		/// With these defaults, UpdateParameters gives (1000 - 0) / 100 = 10 steps; the current
		/// defaults (0, 10, 100 mA) also give 10.
		/// </summary>
		private VoltageObservable _E2 = new VoltageObservable(100, VoltageUnits.mV);
		private CurrentObservable _I2 = new CurrentObservable(10, CurrentUnits.mA);
		private VoltageObservable _E3 = new VoltageObservable(1000, VoltageUnits.mV);
		private CurrentObservable _I3 = new CurrentObservable(100, CurrentUnits.mA);

		/// <summary>
		/// Overwritten by UpdateParameters, which CommonInit reaches through UpdateFeedbackMode, so
		/// this starting value is replaced during construction.
		/// </summary>
		private UInt32 _nsteps = 4;

		#endregion Private Member Variables

		#region Private Member Variables

		private double VoltageValue = 0;
		private double CurrentValue = 0;

		#endregion

		/// <summary>
		/// Sets the default parameters for all of the varializations.
		/// </summary>
		public ECTast()
		{
			_title = "Current Sampled (Tast) Polarography Experiment";
			// CommonInit must run after the title is set; it registers the observables and derives
			// the step count from the field defaults.
			CommonInit();
		}

		protected ECTast(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			// A file saved without Ts loads with the 10 ms field default.
			_T2 = (TimeObservable)info.GetValue("T2", typeof(TimeObservable));
			// The keys must match the names written by GetObjectData.
			_E1 = (VoltageObservable)info.GetValue("E1", typeof(VoltageObservable));
			_E2 = (VoltageObservable)info.GetValue("E2", typeof(VoltageObservable));
			_E3 = (VoltageObservable)info.GetValue("E3", typeof(VoltageObservable));
			_I1 = (CurrentObservable)info.GetValue("I1", typeof(CurrentObservable));
			_I2 = (CurrentObservable)info.GetValue("I2", typeof(CurrentObservable));
			_I3 = (CurrentObservable)info.GetValue("I3", typeof(CurrentObservable));
			try
			{
				_Ts = (TimeObservable)info.GetValue("Ts", typeof(TimeObservable));
			}
			catch (SerializationException)
			{
				_Ts = new TimeObservable(10, TimeUnits.msec);
			}
			// Runs after all fields are loaded, so the step count and duration are derived from
			// the saved values rather than the defaults.
			CommonInit();
		}

		#region Paramter Property Handling

		/// <summary>
		/// Returns false for any name other than I1–I3 and E1–E3.
		/// </summary>
		public override bool CheckParameterValidity(object param, string paramName, out string str)
		{
			str = string.Empty;
			if (paramName == "I1")
			{
				// The cast needs param to be a CurrentObservable; only the range check uses param.
				if (!InstrumentSettings.CheckCurrentRange((CurrentObservable)param))
				{
					str = paramName + " is not in the current range";
					return false;
				}

				//(_i3 - _i1) and _i2 have to have the same sign
				if (Math.Sign(_I3.getValue(CurrentUnits.mA) - I1.getValue(CurrentUnits.mA))
					!= Math.Sign(_I2.getValue(CurrentUnits.mA)))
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

				//(_i3 - _i1) and _i2 have to have the same sign
				if (Math.Sign(_I3.getValue(CurrentUnits.mA) - I1.getValue(CurrentUnits.mA))
					!= Math.Sign(_I2.getValue(CurrentUnits.mA)))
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
				//(_i3 - _i1) and _i2 have to have the same sign
				if (Math.Sign(_I3.getValue(CurrentUnits.mA) - I1.getValue(CurrentUnits.mA))
					!= Math.Sign(_I2.getValue(CurrentUnits.mA)))
				{
					str = "mutually exclusive parameters: I1,I2,I3";
					return false;
				}
				return true;
			}
			else if (paramName == "E1" || paramName == "E2" || paramName == "E3")
			{
				//(_e3 - _e1) and _e2 have to have the same sign
				if (Math.Sign(_E3.getValue(VoltageUnits.mV) - E1.getValue(VoltageUnits.mV))
					!= Math.Sign(_E2.getValue(VoltageUnits.mV)))
				{
					str = "mutually exclusive parameters: E1,E2,E3";
					return false;
				}
				return true;
			}
			return false;
		}

		public override bool CheckParametersValidity(out string param)
		{
			bool isValid = true;
			param = string.Empty;
			string strParam = string.Empty;
			// Only the parameters shown for the active mode are checked. Checking E1 covers all
			// three potentials, because the E rule ignores which name is passed. Any other mode
			// returns true.
			if (_instrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
			{
				if (!CheckParameterValidity(E1, "E1", out strParam))
				{
					isValid = false;
					// Messages are collected one per line, so one dialog can list every failure.
					param += strParam + "\n";
				}
			}
			else if (_instrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode)
			{
				if (!CheckParameterValidity(I1, "I1", out strParam))
				{
					isValid = false;
					param += strParam + "\n";
				}

				if (!CheckParameterValidity(I2, "I2", out strParam))
				{
					isValid = false;
					param += strParam + "\n";
				}

				if (!CheckParameterValidity(I3, "I3", out strParam))
				{
					isValid = false;
					param += strParam + "\n";
				}
			}
			return isValid;
		}
		#endregion

		#region Serialization handling

		protected override void CommonInit()
		{
			base.CommonInit();

			// Four observables are registered: calculated E and I, and sampled E and I.
			CalculatedFormObservableInfo OI_CALC_E = new
				CalculatedFormObservableInfo(
					ObservableState.UserSelectable,
					ObservableTag.CALC_E,
					ObservableType.Voltage,
					VoltageUnits.V,
					typeof(double),
					AxisType.eLinear,
					ObservableInfoType.Calculated,
					"Calculated Potential",
					true,
					true
				);
			base.RegisterObservable(OI_CALC_E);

			CalculatedFormObservableInfo OI_CALC_I = new
				CalculatedFormObservableInfo(
					ObservableState.UserSelectable,
					ObservableTag.CALC_I,
					ObservableType.Current,
					CurrentUnits.A,
					typeof(double),
					AxisType.eLinear,
					ObservableInfoType.Calculated,
					"Calculated Current",
					true,
					true
				);
			base.RegisterObservable(OI_CALC_I);

			SampledTastObservableInfo OI_E_SAMPLED = new
				SampledTastObservableInfo(
					ObservableState.UserSelectable,
					ObservableTag.E_SAMPLED,
					ObservableTag.E,
					ObservableType.Voltage,
					VoltageUnits.V,
					typeof(double),
					AxisType.eLinear,
					ObservableInfoType.Sampled,
					"",
					true,
					true
				);
			// Both sampled observables use the potential (E) as their edge source.
			OI_E_SAMPLED.EdgeObservableTag = ObservableTag.E;
			base.RegisterObservable(OI_E_SAMPLED);

			SampledTastObservableInfo OI_I_SAMPLED = new
				SampledTastObservableInfo(
					ObservableState.UserSelectable,
					ObservableTag.I_SAMPLED,
					ObservableTag.I,
					ObservableType.Current,
					CurrentUnits.A,
					typeof(double),
					AxisType.eLinear,
					ObservableInfoType.Sampled,
					"",
					true,
					true
				);
			OI_I_SAMPLED.EdgeObservableTag = ObservableTag.E;
			base.RegisterObservable(OI_I_SAMPLED);

			_shortName = "tast";

			// Sets which parameters the grid shows for the current feedback mode and recomputes
			// the steps, so it must come last, after the observables are registered.
			UpdateFeedbackMode(_instrumentSettings.ControlLoopSettings.feedbacktype);
		}

		public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info,
			System.Runtime.Serialization.StreamingContext context)
		{
			base.GetObjectData(info, context);

			// Ts is written last; the deserializing constructor reads it in a try block, so files
			// saved without it still load.
			info.AddValue("T2", _T2);
			info.AddValue("E1", _E1);
			info.AddValue("E2", _E2);
			info.AddValue("E3", _E3);
			info.AddValue("I1", _I1);
			info.AddValue("I2", _I2);
			info.AddValue("I3", _I3);
			info.AddValue("Ts", _Ts);
		}
		#endregion

		#region ILabAction Members

		public override string ToString()
		{
			return "Tast";
		}

		#endregion

		public override void UpdateFeedbackMode(eFeedbackType feedbackType)
		{
			// Only the parameters of the active mode are shown in the property grid.
			AttributeHelper.SetBrowsable(this, "I1", feedbackType == eFeedbackType.eGalvanostatMode);
			AttributeHelper.SetBrowsable(this, "I2", feedbackType == eFeedbackType.eGalvanostatMode);
			AttributeHelper.SetBrowsable(this, "I3", feedbackType == eFeedbackType.eGalvanostatMode);
			AttributeHelper.SetBrowsable(this, "E1", feedbackType == eFeedbackType.ePotentiostatMode);
			AttributeHelper.SetBrowsable(this, "E2", feedbackType == eFeedbackType.ePotentiostatMode);
			AttributeHelper.SetBrowsable(this, "E3", feedbackType == eFeedbackType.ePotentiostatMode);
			base.UpdateFeedbackMode(feedbackType);
			// Recomputes the steps and duration with the parameters of the new mode.
			UpdateParameters();
		}

		#region Parameters

		[RefreshProperties(RefreshProperties.All)]
		[DisplayName("Ts Interval")]
		[Description("Ts interval")]
		[Category("EC Parameters")]
		public TimeObservable Ts
		{
			get
			{
				return _Ts;
			}
			set
			{
				// Ts is capped at T2. When Ts is too large, it is set to a copy of T2, so later
				// in-place edits to one do not change the other.
				if (value.getValue(TimeUnits.usec) > _T2.getValue(TimeUnits.usec))
					_Ts = (TimeObservable)T2.Clone();
				else if (value.Value < 0)
					_Ts.Value = 0;
				else
					_Ts = value;
				// UpdateParameters runs even when the value was capped or zeroed.
				UpdateParameters();
			}
		}

		[Category("EC Parameters")]
		[RefreshProperties(RefreshProperties.All)]
		[DisplayName("T2 Interval")]
		[Description("T2 interval")]
		public TimeObservable T2
		{
			get
			{
				return _T2;
			}
			set
			{
				_T2 = value;
				UpdateParameters();
			}
		}

		[Browsable(true)]
		[RefreshProperties(RefreshProperties.All)]
		[Category("EC Parameters")]
		[DisplayName("E1 Potential")]
		[Description("Initial Potential")]
		public VoltageObservable E1
		{
			get
			{
				return _E1;
			}
			set
			{
				// _E1 is never assigned here. The new value and the current E1 object are both
				// passed to SetVoltageLimits, and the message reports E1 as it stands after that
				// call.
				if (!InstrumentSettings.SetVoltageLimits(value, E1))
				{
					string message = value.ToString() + " is out of voltage ranges.  Automatically limited it to " + E1.ToString();
					Utils.Message(message);
				}
				UpdateParameters();
			}
		}

		[RefreshProperties(RefreshProperties.All)]
		[Browsable(true)]
		[DisplayName("E2 Potential")]
		[Description("Step Potential")]
		[Category("EC Parameters")]
		public VoltageObservable E2
		{
			get
			{
				return _E2;
			}
			set
			{
				// A zero step skips the limit call and leaves E2 unchanged, but the parameters are
				// still recomputed.
				if (value.Value != 0)
					if (!InstrumentSettings.SetVoltageLimits(value, E2))
					{
						string message = value.ToString() + " is out of voltage ranges.  Automatically limited it to " + E2.ToString();
						Utils.Message(message);
					}
				UpdateParameters();
			}
		}

		[RefreshProperties(RefreshProperties.All)]
		[Browsable(true)]
		[DisplayName("E3 Potential")]
		[Description("Final Potential")]
		[Category("EC Parameters")]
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
					string message = value.ToString() + " is out of voltage ranges.  Automatically limited it to " + E3.ToString();
					Utils.Message(message);
				}
				UpdateParameters();
			}
		}

		[RefreshProperties(RefreshProperties.All)]
		[Category("EC Parameters")]
		[DisplayName("I1 Current")]
		[Description("I1 Current")]
		[Browsable(false)]
		public CurrentObservable I1
		{
			get
			{
				return _I1;
			}
			set
			{
				// An out-of-range value is not stored; it only shows a message, and
				// UpdateParameters is skipped.
				if (InstrumentSettings.CheckCurrentRange(value))
				{
					_I1 = value;
					UpdateParameters();
				}
				else
				{
					string message = value.Value.ToString() + value.Unit.ToString() + " is not in the current range";
					Utils.Message(message);
				}
			}
		}

		[DisplayName("I2 Current")]
		[Description("I2 Current")]
		[Category("EC Parameters")]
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
					// A zero step is rejected, but UpdateParameters still runs with the old I2.
					if (value.Value == 0)
						Utils.Message("Step size cannot be zero!");
					else
						_I2 = value;
					UpdateParameters();
				}
				else
				{
					string message = value.Value.ToString() + value.Unit.ToString() + " is not in the current range";
					Utils.Message(message);
				}
			}
		}

		[DisplayName("I3 Current")]
		[Description("I3 Current")]
		[Category("EC Parameters")]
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
					string message = value.Value.ToString() + value.Unit.ToString() + " is not in the current range";
					Utils.Message(message);
				}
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
				// Lets the parent control refresh the displayed title.
				UpdateParentControl(this);
			}
		}

		#endregion Parameters

		/// <summary>
		/// Calculations to do and save on parameter changes.
		/// </summary>
		protected override void UpdateParameters()
		{
			// If the slope and the step disagree in sign, the duration is zeroed in place and the
			// method returns before the base update. _nsteps and E3 keep their old values.
			if (_instrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
			{
				if (Math.Sign(_E3.getValue(VoltageUnits.mV) - E1.getValue(VoltageUnits.mV))
				!= Math.Sign(_E2.getValue(VoltageUnits.mV)))
				{
					_duration.Value = 0;
					return;
				}
				LabUnits unit = _E3.Unit;
				// Rounds to the nearest step: E1 = 0, E2 = 100, E3 = 1030 mV gives 10.3 + 0.5 =
				// 10.8, truncated to 10; E3 = 1060 gives 11.6, truncated to 11.
				_nsteps = (UInt32)(((_E3.getValue(VoltageUnits.mV) - _E1.getValue(VoltageUnits.mV)) / _E2.getValue(VoltageUnits.mV)) + 0.5);
				// Snaps E3 onto the staircase (1030 becomes 1000 mV, 1060 becomes 1100 mV), then
				// converts it back to its previous unit.
				_E3.Value = _E1.getValue(VoltageUnits.mV) + (_E2.getValue(VoltageUnits.mV) * _nsteps);
				_E3.Unit = VoltageUnits.mV;
				_E3.ConvertTo(unit);
			}
			else if (_instrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode)
			{
				if (Math.Sign(_I3.getValue(CurrentUnits.mA) - I1.getValue(CurrentUnits.mA))
									 != Math.Sign(_I2.getValue(CurrentUnits.mA)))
				{
					_duration.Value = 0;
					return;
				}
				LabUnits unit = _I3.Unit;
				// Same rounding in mA: I1 = 0, I2 = 10, I3 = 100 gives 10 steps and I3 stays 100
				// mA.
				_nsteps = (UInt32)(((_I3.getValue(CurrentUnits.mA) - _I1.getValue(CurrentUnits.mA)) / _I2.getValue(CurrentUnits.mA)) + 0.5);
				_I3.Value = _I1.getValue(CurrentUnits.mA) + (_I2.getValue(CurrentUnits.mA) * _nsteps);
				_I3.Unit = CurrentUnits.mA;
				_I3.ConvertTo(unit);
			}
			// Reached in either mode, and also in any other mode, which keeps the old step count.
			_duration = GetTotalStepTime();
			base.UpdateParameters();
		}

		public override TimeObservable GetTotalStepTime()
		{
			double t2 = _T2.getValue(TimeUnits.msec);
			// Steps times T2 plus the settle time, in ms: 10 steps of 300 ms give 3000 ms plus the
			// settle time.
			return new TimeObservable(t2 * _nsteps + _settle.getValue(TimeUnits.msec), TimeUnits.msec);
		}

		[Description("The number of steps to perform.")]
		[Category("EC Parameters")]
		[ReadOnly(true)]
		[RefreshProperties(RefreshProperties.All)]
		public UInt32 Steps // number of steps per sweep
		{
			get
			{
				return _nsteps;
			}
			set
			{
				// The ReadOnly attribute keeps the grid from editing this value; it normally comes
				// from UpdateParameters.
				if (value >= 0)
					_nsteps = value;
			}
		}

		protected override void SendStartExptCommand(LabInstrument instrument)
		{
			// All setup commands go into one delimited string that is sent in a single call.
			StringBuilder sb = new StringBuilder();

			// The range index is sent one-based.
			sb.Append(RemoteCommands.IRANGE((UInt16)(InstrumentSettings.currentRangeIndex + 1)));
			sb.Append("CEENAB 0");
			sb.Append(RemoteCommands.DELIMITER);
			sb.Append("PLINIT");
			sb.Append(RemoteCommands.DELIMITER);
			sb.Append("PLSTOP");
			sb.Append(RemoteCommands.DELIMITER);
			sb.Append("PPOINT 1");
			sb.Append(RemoteCommands.DELIMITER);

			UInt32 nsegs = _nsteps - 1;
			// With _nsteps of 1 the subtraction gives 0, which is raised to 1.
			if (nsegs < 1) nsegs = 1;

			int inceinital = 0;
			int increpeat = 0;
			if (_instrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
			{
				// Potentials are sent as whole mV, truncated: E2 = 100.7 mV is sent as 100.
				inceinital = (int)_E1.getValue(VoltageUnits.mV);
				increpeat = (int)_E2.getValue(VoltageUnits.mV);
			}
			else //eFeedbackType.eGalvanostatMode
			{
				double range = InstrumentSettings.GetMaxCurrent();
				// Currents are scaled against the maximum current: I1 = 10 with a maximum of 100
				// gives 10 * 2000 / 100 = 200.
				inceinital = Utils.getRoundValue((_I1.getValue(CurrentUnits.mA) * 2000) / range);
				increpeat = Utils.getRoundValue((_I2.getValue(CurrentUnits.mA) * 2000) / range);
			}
			sb.Append(RemoteCommands.PSTEPS(increpeat));
			sb.Append(RemoteCommands.DELIMITER);
			sb.Append(RemoteCommands.PLIMIT(nsegs));
			sb.Append(RemoteCommands.DELIMITER);
			// Point 0 holds the start value and point 1 holds the start plus one step.
			sb.Append(RemoteCommands.PDATAP(0, inceinital));
			sb.Append(RemoteCommands.DELIMITER);
			sb.Append(RemoteCommands.PDATAP(1, inceinital + increpeat));
			sb.Append(RemoteCommands.DELIMITER);
			// The increment setup differs for one step and for several steps; with zero steps no
			// PINCRM is sent.
			if (_nsteps > 1)
			{
				sb.Append("PINCRM 0 0 0");
				sb.Append(RemoteCommands.DELIMITER);
				sb.Append("PINCRM 1 1 1");
				sb.Append(RemoteCommands.DELIMITER);
			}
			else if (_nsteps == 1)
			{
				sb.Append("PINCRM 0 0 1");
				sb.Append(RemoteCommands.DELIMITER);
				sb.Append("PINCRM 1 0 1");
				sb.Append(RemoteCommands.DELIMITER);
			}
			// Both hold times are in µs divided by 4: a T2 of 300 ms (300000 µs) is sent as 75000.
			sb.Append(RemoteCommands.PHOLDT(0, (UInt32)(_settle.getValue(TimeUnits.usec) / 4)));
			sb.Append(RemoteCommands.DELIMITER);
			sb.Append(RemoteCommands.PHOLDT(1, (UInt32)(_T2.getValue(TimeUnits.usec) / 4)));
			sb.Append(RemoteCommands.DELIMITER);
			sb.Append("PLENDM 1");
			sb.Append(RemoteCommands.TERMINATOR);

			SendAll(instrument, sb.ToString(), true);

			// The pulse setup must be sent before the base start, and PSTART goes last.
			RunPulseInit(instrument);
			base.SendStartExptCommand(instrument);

			sb.Clear();
			sb.Append(RemoteCommands.PSTART + " 0");
			sb.Append(RemoteCommands.TERMINATOR);
			instrument.RunCommand(sb.ToString(), false, 0, 3000); //PSTART must be sent alone since it doesn't return a response.
		}

		protected override void SendStopExptCommand(LabInstrument instrument)
		{
			// PLINIT is sent before the base stop.
			instrument.RunCommand(RemoteCommands.PLINIT, false, 0, 3000);
			base.SendStopExptCommand(instrument);
		}

		protected override void Preprocessing()
		{
			bInitEdgeMarker = false;
			bCurrentEdgeMarker = false;
			bFirstEdge = true;

			// Matches GetEdgeType: a positive step needs a rising edge, and zero or negative a
			// falling one.
			if (_E2.Value > 0)
				eNeededEdge = EdgesType.eRising;
			else
				eNeededEdge = EdgesType.eFalling;
		}

		protected override void Processing(LabDataBlob blob, LabDataPoint point)
		{
			base.Processing(blob, point);
		}

		protected override void Run(List<LabInstrument> instrumentList, LabControl parentCtl, BackgroundWorker worker)
		{
			try
			{
				ECInstrument instr = null;
				// The first ECInstrument in the list is used.
				foreach (ILabInstrument iinstr in instrumentList)
				{
					if (iinstr is ECInstrument)
					{
						instr = (ECInstrument)iinstr;
						break;
					}
				}
				string strParams = string.Empty;
				// Parameters are validated before the instrument is checked, so an invalid setup
				// is reported even when no instrument is found.
				bool bValid = CheckParametersValidity(out strParams);
				if (!bValid)
				{
					Utils.Message(strParams);
					return;
				}
				if (instr == null)
					return;

				ComLink link = instr.ActiveLink;
				if (link == null)
					return;

				if (link is ECVirtualLink)
				{
					ECVirtualLink vlink = (ECVirtualLink)link;
					VirtualRun(vlink, instrumentList, parentCtl, worker);
				}
				else
				{
					base.Run(instrumentList, parentCtl, worker);
					// Data is cleared after base.Run and before the new acquisition.
					ClearData();

					TimeObservable totalCalTime = GetTotalStepTime();
					TimeObservable startTime = _elapsedTime.Clone() as TimeObservable;

					if (BurstMode)
						totalCalTime = _duration;

					//for startexptcommand:
					instr.BurstMode = BurstMode;
					if (_bClippedTime == false)
						instr.BurstMode = false;

					try
					{
						SendStartExptCommand(instr);

						CommonDataProcessing(instr, startTime, totalCalTime, worker, WaveType.ePulse);
					}
					finally
					{
						// The stop command is sent even if the start or the data processing
						// throws.
						SendStopExptCommand(instr);
					}

				}
			}
			catch (Exception ex)
			{
				// Any failure, including one from the stop command, ends as an error dialog and is
				// not rethrown.
				Utils.Message(ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Algorithm for virtual instruments to calculate forms based on the applied waveform
		/// </summary>
		/// <param name="etype">Feedback</param>
		/// <param name="dTime">Time in microseconds</param>
		/// <returns></returns>
		public override StandardObservable CalculateVirtualForm(eFeedbackType etype, double dTime)
		{
			VoltageObservable val = new VoltageObservable();
			// Before the settle time t1 the value stays at E1.
			double t1 = _settle.getValue(TimeUnits.usec);
			double t2 = _T2.getValue(TimeUnits.usec);
			double vi = _E1.getValue(VoltageUnits.mV); //First E value
			double vs = _E2.getValue(VoltageUnits.mV); //Difference between steps
			double dt = t2; //Difference in time between steps
			val.Value = vi;
			val.Unit = VoltageUnits.mV;
			// Example: t1 = 1000 µs, T2 = 300000 µs, E1 = 0, E2 = 100 mV. At dTime = 400000 µs,
			// nstep = 399000 / 300000, truncated to 1, so the value is 0 + 2 * 100 = 200 mV. At
			// dTime = 500 µs, nstep truncates to 0 but dTime is below t1, so the value stays 0.
			int nstep = (int)((dTime - t1) / dt);
			if (nstep < _nsteps && dTime >= t1 + nstep * dt && dTime <= t1 + (nstep + 1) * dt)
				val.Value = vi + (nstep + 1) * vs;
			else if (nstep >= _nsteps)
				val.Value = vi + (_nsteps + 1) * vs;
			return val;
		}
	}
}
