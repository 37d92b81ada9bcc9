/*
 * Defines a linear sweep experiment whose parameters are edited in a property grid, checked
 * against InstrumentSettings and sent to an electrochemical instrument as a ramp. The feedback
 * mode decides which set is live: potentials E1, E2 and VRate in potentiostat mode, currents I1,
 * I2 and IRate in galvanostat mode. UpdateFeedbackMode hides the other set, and
 * CheckParametersValidity checks only the live one. Run finds the first ECInstrument and validates
 * the parameters; SendStartExptCommand then builds one delimited command string,
 * CommonDataProcessing gathers the data, and SendStopExptCommand always ends the ramp.
 * GetTotalStepTime and CalculateVirtualForm derive the run length and the expected waveform from
 * the same fields, which the serialization pair saves and restores.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Text;
using System.Windows.Forms;
using NORRELIXInstrumentPool;
using ECUtilLib;


namespace DorviDor
{
	/// <summary>
	/// Description of ECLsv.
	/// </summary>
	/// 
	[Serializable()]
	public class ECLsv : ECBuiltinExpt, IDataErrorInfo
	{
		/// <summary>
		/// Start and finish values come in pairs: _E1/_E2 are used in potentiostat mode and _I1/_I2
		/// in galvanostat mode, and the defaults describe a 0 to 1 V or a 0 to 1 mA sweep.
		/// </summary>
		private VoltageObservable _E1 = new VoltageObservable(0, VoltageUnits.V);
		private CurrentObservable _I1 = new CurrentObservable(0, CurrentUnits.mA);
		private VoltageObservable _E2 = new VoltageObservable(1.0, VoltageUnits.V);
		private CurrentObservable _I2 = new CurrentObservable(1.0, CurrentUnits.mA);

		/// <summary>
		/// Number of sweeps. The Cycles setter rejects zero, and any value above 1 adds a return
		/// ramp point and a repeat count to the instrument command.
		/// </summary>
		private uint _ncycles = 1;
		/// <summary>
		/// Sweep rates for each mode; with the defaults a 1 V sweep takes 1000 mV / 100 mV/s = 10
		/// s.
		/// </summary>
		private VRateObservable _vrate = new VRateObservable(100, VRateUnits.mVps);
		private ARateObservable _irate = new ARateObservable(100, ARateUnits.mAps);
		/// <summary>
		/// Hold time sent as the second ramp dwell and added to the estimated run time; its setter
		/// keeps it at or above 100 usec.
		/// </summary>
		private TimeObservable _T2 = new TimeObservable(100, TimeUnits.msec);
	
		#region "Constructor and Deserialization"
		public ECLsv():
			base()
		{
			_title = "LSV Experiment";

			// CommonInit registers the calculated observables and applies the current feedback
			// mode; the settle time is set after it, so the 100 msec default is the last value
			// written.
			this.CommonInit();

			this._settle.Value = 100;					// 100 msec
			this._settle.Unit = TimeUnits.msec;

		}


		/// <summary>
		/// Restores the fields that GetObjectData writes, under the same keys; every key except
		/// Cycles must be present or GetValue throws.
		/// </summary>
		protected ECLsv(SerializationInfo info, StreamingContext context):
			base(info, context)
		{
			this._vrate = (VRateObservable)info.GetValue("VRate", typeof(VRateObservable));
			this._E1 = (VoltageObservable)info.GetValue("E1", typeof(VoltageObservable));
			this._E2 = (VoltageObservable)info.GetValue("E2", typeof(VoltageObservable));
			this._irate = (ARateObservable)info.GetValue("IRate", typeof(ARateObservable));
			this._I1 = (CurrentObservable)info.GetValue("I1", typeof(CurrentObservable));
			this._I2 = (CurrentObservable)info.GetValue("I2", typeof(CurrentObservable));
			this._T2 = (TimeObservable)info.GetValue("T2", typeof(TimeObservable));
			
			// Cycles is read on its own so that streams without that entry still load, falling
			// back to a single cycle.
			try
			{
			this._ncycles = info.GetUInt32("Cycles");
			}
			catch (SerializationException)
			{
				_ncycles = 1;
			}

			// Runs after the fields are restored, so UpdateFeedbackMode and the UpdateParameters
			// call inside it see the deserialized values.
			this.CommonInit();
		}
		#endregion

		#region IDataErrorInfo
		string IDataErrorInfo.Error
		{
			get { return null; }
		}

		/// <summary>
		/// Property-grid validation hook: returns the error text for the four range-checked
		/// properties and null, meaning no error, for valid values and for any other column.
		/// </summary>
		string IDataErrorInfo.this[string columnName]
		{
			get
			{

				string str = string.Empty;

				if (columnName == "I1") {
					if (!this.CheckParameterValidity(this.I1, "I1", out str)) return str;
				}
				
				if (columnName == "I2") {
					if (!this.CheckParameterValidity(this.I2, "I2", out str)) return str;
				}
				
				if (columnName == "IRate") {
					if (!this.CheckParameterValidity(this._irate, "IRate", out str)) return str;
				}
				
				if (columnName == "VRate") {
					if (!this.CheckParameterValidity(this._vrate, "VRate", out str)) return str;
				}

				return null;
			}
		}
		#endregion

		/// <summary>
		/// Dispatches on paramName and casts param to the matching observable type, so the name and
		/// the object must agree or the cast throws. A known name returns true when
		/// InstrumentSettings accepts the value; an unknown name returns false with an empty
		/// message.
		/// </summary>
		public override bool CheckParameterValidity(object param, string paramName, out string str)
		{
			str = String.Empty;
			
			if (paramName == "I1")
			{
				CurrentObservable v = (CurrentObservable)param;
				if (!InstrumentSettings.CheckCurrentRange(v))
				{
					str = paramName + " is not in the current range";
					return false;
				}
				return true;
			}
			
			if (paramName == "I2")
			{
				CurrentObservable v = (CurrentObservable)param;
				if (!InstrumentSettings.CheckCurrentRange(v))
				{
					str = paramName + " is not in the current range";
					return false;
				}
				return true;
			}
			
			if (paramName == "IRate")
			{
				ARateObservable v = (ARateObservable)param;
				if (!InstrumentSettings.CheckCurrentRateRange(v))
				{
					str = paramName + " is not in the rate range";
					return false;
				}
				return true;
			}
			
			if (paramName == "VRate")
			{
				VRateObservable v = (VRateObservable)param;
				if (!InstrumentSettings.CheckVoltageRateRange(v))
				{
					str = paramName + " is not in the rate range";
					return false;
				}
				return true;
			}
			
			return false;

		}

		#region "Public Members"

		/// <summary>
		/// Checks only what the active feedback mode uses: VRate for potentiostat, and I1, I2 and
		/// IRate for galvanostat. Failures are gathered into param one per line so Run can show
		/// them together; any other mode passes with an empty string.
		/// </summary>
		public override bool CheckParametersValidity(out string param)
		{
			bool ret = true;
			param = String.Empty;
			string tmp = String.Empty;
			if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
			{
				if (!this.CheckParameterValidity(this.VRate, "VRate", out tmp))
				{
					ret = false;
					param = param + tmp + "\n";
				}
			}
			else if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode)
			{
				if (!this.CheckParameterValidity(this.I1, "I1", out tmp))
				{
					ret = false;
					param = param + tmp + "\n";
				}

				if (!this.CheckParameterValidity(this.I2, "I2", out tmp))
				{
					ret = false;
					param = param + tmp + "\n";
				}

				if (!this.CheckParameterValidity(this.IRate, "IRate", out tmp))
				{
					ret = false;
					param = param + tmp + "\n";
				}

			}
			
			return ret;
		}

		#endregion

		#region "Overrided Methods"

		/// <summary>
		/// Called from both constructors. Registers the calculated potential and current as
		/// user-selectable observables, sets the short name and applies the instrument's feedback
		/// mode so the grid shows the right parameter set.
		/// </summary>
		protected override void CommonInit()
		{
			base.CommonInit();
			
			CalculatedFormObservableInfo potentialInfo = new CalculatedFormObservableInfo
				(
					ObservableState.UserSelectable,							// State
					ObservableTag.CALC_E,									// Tag
					ObservableType.Voltage,							// Type
					VoltageUnits.mV,									// base unit
					typeof(Double),										// data type
					AxisType.XAxis,									// Axis
					ObservableInfoType.Calculated,				// Infotype
					"Calculated Potential",								// custom header
					true,												// visible
					true												// exportable
				);
			
			this.RegisterObservable(potentialInfo);
			
			CalculatedFormObservableInfo currentInfo = new CalculatedFormObservableInfo
				(
					ObservableState.UserSelectable,							// State
					ObservableTag.CALC_I,									// Tag
					ObservableType.Current,							// Type
					CurrentUnits.mA,									// base unit
					typeof(Double),										// data type
					AxisType.XAxis,									// Axis
					ObservableInfoType.Calculated,				// Infotype
					"Calculated Current",								// custom header
					true,												// visible
					true												// exportable
				);
			
			this.RegisterObservable(currentInfo);


			this._shortName = "lsv";
			this.UpdateFeedbackMode(this._instrumentSettings.ControlLoopSettings.feedbacktype);
		}


		/// <summary>
		/// Writes every experiment field after the base data; the keys must match those read in the
		/// deserialization constructor.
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
			info.AddValue("T2", this._T2);
			
		}

		public override string ToString()
		{
			return _title;
		}

		/// <summary>
		/// Each parameter set is browsable only in its own mode, so a mode that is neither hides
		/// both sets. The base update and UpdateParameters run after the attributes change.
		/// </summary>
		public override void UpdateFeedbackMode(eFeedbackType feedbackType)
		{
			AttributeHelper.SetBrowsable(this, "I1", feedbackType == eFeedbackType.eGalvanostatMode);
			AttributeHelper.SetBrowsable(this, "I2", feedbackType == eFeedbackType.eGalvanostatMode);
			AttributeHelper.SetBrowsable(this, "IRate", feedbackType == eFeedbackType.eGalvanostatMode);

			AttributeHelper.SetBrowsable(this, "E1", feedbackType == eFeedbackType.ePotentiostatMode);
			AttributeHelper.SetBrowsable(this, "E2", feedbackType == eFeedbackType.ePotentiostatMode);
			AttributeHelper.SetBrowsable(this, "VRate", feedbackType == eFeedbackType.ePotentiostatMode);
			
			
			base.UpdateFeedbackMode(feedbackType);
			this.UpdateParameters();

		}
		#endregion

		#region	"Wrappers for DynamicPropertyGridControl Display"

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
				UpdateParentControl(this);
			}
		}
		
		[Category("EC Parameters"), Description("The settle time during which the cell is rest at the potential indicated by E1. (minimum value 100 usec, temporal resolution 100 usec)"), DisplayName("T1 (Settle Time)"), RefreshProperties(RefreshProperties.All)]
		public override TimeObservable SettleTime
		{
			get
			{
				return _settle;
			}
			
			set
			{

				// Durations below 100 usec are raised to exactly 100 usec. Otherwise the value is
				// rounded to 0.1 msec and then re-expressed in the caller's unit: 1.234 msec gives
				// (int)(12.34 + 0.5) / 10 = 1.2 msec, and 0.00123 sec becomes 1.2 msec and is
				// stored as 0.0012 sec.
				if (value.getValue(TimeUnits.usec) < 100)
				{
					_settle.Value = 100;
					_settle.Unit = TimeUnits.usec;
				}
				else
				{
					_settle.Value = (int)(10 * (value.getValue(TimeUnits.msec)) + 0.5) / 10.0;
					_settle.Unit = TimeUnits.msec;

					_settle.Value = _settle.getValue(value.Unit);
					_settle.Unit = value.Unit;
				}
				
				UpdateParameters();
			}
		}


		[Category("EC Parameters"), Description("The sweep rate of the LSV."), DisplayName("R1 SweepRate")]
		[Browsable(true)]
		[RefreshProperties(RefreshProperties.All)]
		public VRateObservable VRate
		{
			get { return _vrate; }	//
			set
			{
				// The field is never reassigned here. The requested value and the stored object go
				// to SetVoltageRateLimits, and a false result is reported along with the stored
				// value as it stands after the call.
				if (!InstrumentSettings.SetVoltageRateLimits(value, this._vrate))
				{
					string str = value.ToString() + " is out of voltage rate ranges.  Automatically limited it to " + this._vrate.ToString();
					Utils.Message(str);
				}
				
				UpdateParameters();
			}
		}

		[Category("EC Parameters"), Description("The sweep rate of the CV."), DisplayName("R1 SweepRate"), Browsable(false)]
		public ARateObservable IRate
		{
			get { return _irate; }	//
			set
			{

				// Every path ends by assigning value and calling UpdateParameters; the range check
				// only decides whether a message is shown first.
				if (InstrumentSettings.CheckCurrentRateRange(value) == true)
				{
					_irate = value;
				}
				else
				{
					string s = value.Value + value.Unit.ToString() + " is not in the current range";
					Utils.Message(s);
				}

				_irate = value;
				UpdateParameters();
			}
		}
		
		
		[Category("EC Parameters"), Description("The number of LSV cycles to perform."), RefreshProperties(RefreshProperties.All)]
		public uint Cycles
		{
			get { return _ncycles; }
			set
			{
				// Zero is ignored without a message, which keeps the previous count and skips
				// UpdateParameters.
				if (value > 0)
				{
					_ncycles = value;
					UpdateParameters();
				}

			}
		}
		

		[Category("EC Parameters"), Description("The start potential of the LSV."), DisplayName("E1 Potential")]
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
				// As with VRate, _E1 is not assigned here: SetVoltageLimits receives the stored
				// object, and the message shows that object after the call. E2 follows the same
				// pattern.
				if (!InstrumentSettings.SetVoltageLimits(value, this.E1))
				{
					string str = value.ToString() + " is out of voltage ranges.  Automatically limited it to " + this.E1.ToString();
					Utils.Message(str);
				}

				UpdateParameters();
			}
		}


		[Category("EC Parameters"), Description("I1 Current"), DisplayName("I1 Current"), Browsable(false), RefreshProperties(RefreshProperties.All)]
		public CurrentObservable I1
		{
			get
			{
				return _I1;
			}
			
			set
			{
				// An out-of-range current is reported and dropped, leaving the previous I1 in
				// place and skipping UpdateParameters; I2 follows the same rule.
				if (InstrumentSettings.CheckCurrentRange(value) == true)
				{
					_I1 = value;
					UpdateParameters();
				}
				else
				{

					string s = value.Value + value.Unit.ToString() + " is not in the current range";
					Utils.Message(s);
				}
			}
		}

		[Category("EC Parameters"), Description("The finish potential of the LSV."), DisplayName("E2 Potential")]
		[Browsable(true)]
		[RefreshProperties(RefreshProperties.All)]
		public VoltageObservable E2
		{
			get
			{
				return _E2;
			}
			set
			{
				if (!InstrumentSettings.SetVoltageLimits(value, this.E2))
				{
					string str = value.ToString() + " is out of voltage ranges.  Automatically limited it to " + this.E2.ToString();
					Utils.Message(str);
				}


				UpdateParameters();
			}
		}

		
		[Category("EC Parameters"), Description("I2 Current"), DisplayName("I2 Current"), Browsable(false), RefreshProperties(RefreshProperties.All)]
		public CurrentObservable I2
		{
			get
			{
				return _I2;
			}
			set
			{
				if (InstrumentSettings.CheckCurrentRange(value) == true)
				{
					_I2 = value;
					UpdateParameters();
				}
				else
				{

					string s = value.Value + value.Unit.ToString() + " is not in the current range";
					Utils.Message(s);
				}
			}
		}

		[Category("EC Parameters"), Description("Hold Time (minimum value 100 usec, temporal resolution 100 usec)"), DisplayName("T2"), RefreshProperties(RefreshProperties.All)]
		public TimeObservable T2
		{
			get
			{
				return _T2;
			}
			
			set
			{
				// Same rounding as SettleTime: anything below 100 usec becomes 100 usec; otherwise
				// the value is rounded to 0.1 msec and kept in the caller's unit, so 2.56 msec is
				// stored as 2.6 msec.
				if (value.getValue(TimeUnits.usec) < 100)
				{
					_T2.Value = 100;
					_T2.Unit = TimeUnits.usec;
				}
				else
				{
				_T2.Value = (int)(10 * value.getValue(TimeUnits.msec) + 0.5) / 10.0;
				_T2.Unit = TimeUnits.msec;

				_T2.Value = _T2.getValue(value.Unit);
				_T2.Unit = value.Unit;
				}
				UpdateParameters();
			}
		}

		
		[Category("EC Parameters"), Description("Open/Close circuit after the experiment"), DisplayName("Ends Open Circuit"), RefreshProperties(RefreshProperties.All)]
		[Browsable(true)]
		public override bool BEndsOpenCircuit
		{
			get
			{
				return _bEndsOpenCircuit;
			}
			set
			{
				// No UpdateParameters call here; the flag is read when the start command is built,
				// to choose the SCANEM argument.
				_bEndsOpenCircuit = value;
			}
		}

		

		#endregion

		/// <summary>
		/// Estimates the run length in seconds as the sweep span divided by the rate for the mode
		/// in use, times the cycle count, plus the settle and hold times. With the defaults in
		/// potentiostat mode, |1000 - 0| mV / 100 mV/s = 10 s, so 1 * 10 + 0.1 + 0.1 = 10.2 s. Any
		/// mode other than galvanostat uses the potential sweep.
		/// </summary>
		public override TimeObservable GetTotalStepTime()
		{
			double time;

			if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode)
			{
				time = Math.Abs(
					(this._I2.getValue(CurrentUnits.mA) - this._I1.getValue(CurrentUnits.mA))/this._irate.getValue(ARateUnits.mAps));
			}
			else
			{
				time = Math.Abs(
					(this._E2.getValue(VoltageUnits.mV) - this._E1.getValue(VoltageUnits.mV))/this._vrate.getValue(VRateUnits.mVps));
			}

			return new TimeObservable(this._ncycles * time + this._settle.getValue(TimeUnits.sec) + this._T2.getValue(TimeUnits.sec), TimeUnits.sec);
		}

		
		/// <summary>
		/// Builds the whole ramp setup as one string of delimiter-separated commands ending in the
		/// terminator and sends it. It then initialises the ramp, lets the base class start, and
		/// only after that sends RAMPST as a separate command.
		/// </summary>
		protected override void SendStartExptCommand(LabInstrument instrument)
		{

			StringBuilder cmdStr = new StringBuilder();
			double p1, p2, pr;
			
			if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
			{
				p1 = Utils.getRoundValue(this._E1.getValue(VoltageUnits.mV));
				p2 = Utils.getRoundValue(this._E2.getValue(VoltageUnits.mV));
				// The rate goes out in units of 100 uV/s: 100 mV/s is 100000 uV/s, which is sent
				// as 1000.
				pr = Utils.getRoundValue(this._vrate.getValue(VRateUnits.uVps) / 100.0);

			}
			else
			{
				//
				//	In Galvanostat, measured scale from -2000 to 2000 ( without sign )
				//
				double maxCurrent = InstrumentSettings.GetMaxCurrent();
				double maxCurrentRate = InstrumentSettings.GetMaxCurrentRate();
				
				// Currents are scaled so the instrument maximum maps to 2000: with I1 = 1 mA and a
				// maximum of 10 mA, p1 = 1 * 2000 / 10 = 200. The rate is scaled the same way
				// against the maximum current rate.
				p1 = Utils.getRoundValue(this._I1.getValue(CurrentUnits.mA ) * 2000 / maxCurrent);
				p2 = Utils.getRoundValue(this._I2.getValue(CurrentUnits.mA) * 2000 / maxCurrent);
				pr = Utils.getRoundValue(this._irate.getValue(ARateUnits.mAps ) * 2000 / maxCurrentRate );
			}
				

				cmdStr.Append("CEENAB 0");
				cmdStr.Append(RemoteCommands.DELIMITER);
				
				// Potentiostat mode and any mode that is not galvanostat both send mode 0; only
				// galvanostat sends 1.
				if( InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
                {
                    cmdStr.Append("ECMODE 0");
                }
                else if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode)
                {
                    cmdStr.Append("ECMODE 1");
                }
                else
                {
                    cmdStr.Append("ECMODE 0");
                }
                cmdStr.Append(RemoteCommands.DELIMITER);

                cmdStr.Append(RemoteCommands.RAMPRS);
                cmdStr.Append(RemoteCommands.DELIMITER);
				// With more than one cycle, the scan type is 0 and a third ramp point back at p1
				// is added below, so each repeat returns to the start. A single cycle uses
				// scan type 1 with only two points.
				if (this._ncycles > 1)
				{
					cmdStr.Append(RemoteCommands.SCANTP + " 0 ");
					cmdStr.Append(RemoteCommands.DELIMITER);
				}
				else
				{
					cmdStr.Append(RemoteCommands.SCANTP + " 1 ");
					cmdStr.Append(RemoteCommands.DELIMITER);
				}


				// Point 0 is the start and point 1 the finish, each in the scaled units computed
				// above.
				cmdStr.Append(RemoteCommands.RAMPPT + " 0 " + p1);
				cmdStr.Append(RemoteCommands.DELIMITER);
				cmdStr.Append(RemoteCommands.RAMPPT + " 1 " + p2);
				cmdStr.Append(RemoteCommands.DELIMITER);
				if (this._ncycles > 1)
					{
						cmdStr.Append(RemoteCommands.RAMPPT + " 2 " + p1);				// End Cap
						cmdStr.Append(RemoteCommands.DELIMITER);
					}

				cmdStr.Append(RemoteCommands.RAMPRT + " 0 " + pr);
				cmdStr.Append(RemoteCommands.DELIMITER);

				//
				//	Stimulation Time
				//
				cmdStr.Append(RemoteCommands.RAMPDT);
				// Dwell 0 is the settle time at the start point; the default 100 msec goes out as
				// 1000.
				cmdStr.Append(" 0 ");
                cmdStr.Append(this._settle.getValue(TimeUnits.msec) * 10);                              //  Convert to 100us deltas
				cmdStr.Append(RemoteCommands.DELIMITER);

				// Dwell 1 is the hold time T2 at the finish point.
				cmdStr.Append(RemoteCommands.RAMPDT);
				cmdStr.Append(" 1 ");
                cmdStr.Append(this._T2.getValue(TimeUnits.msec) * 10);                                  //  Convert to 100us deltas
				cmdStr.Append(RemoteCommands.DELIMITER);

				// For repeats, the return point gets the settle dwell and the return leg uses the
				// same rate. The repeat count sent is one less than Cycles, so Cycles = 3 sends 2.
				if (this._ncycles > 1)
					{
					cmdStr.Append(RemoteCommands.RAMPDT + " 2 ");
                    cmdStr.Append(this._settle.getValue(TimeUnits.msec) * 10);                          //  Convert to 100us deltas
					cmdStr.Append(RemoteCommands.DELIMITER);
					cmdStr.Append(RemoteCommands.RAMPRT + " 1 " + pr);
					cmdStr.Append(RemoteCommands.DELIMITER);
					cmdStr.Append(RemoteCommands.RAMPCY + " " + (this._ncycles - 1).ToString());
					cmdStr.Append(RemoteCommands.DELIMITER);
					}

				int nOpen;
				nOpen = (_bEndsOpenCircuit) ? 0 : 1;		// 0 = open; 1 = close
				cmdStr.Append(RemoteCommands.SCANEM + " " + nOpen.ToString());
				
				cmdStr.Append(RemoteCommands.TERMINATOR);

				 // The setup string goes out as one block before the ramp is initialised with the
				 // LSV parameter set.
				 SendAll(instrument, cmdStr.ToString(), true);
				
				RunRampInit(instrument, RemoteCommands.LSVPARAM);
				base.SendStartExptCommand(instrument);
				
				// The same builder is reused for the start command, so it is cleared first.
				cmdStr.Clear();
				cmdStr.Append(RemoteCommands.RAMPST + " 1");
				cmdStr.Append(RemoteCommands.TERMINATOR);

				instrument.RunCommand(cmdStr.ToString(), false, 0, 3000);

		}
			
		/// <summary>
		/// Ends the ramp on the instrument before the base stop logic runs; Run calls this from a
		/// finally block, so it follows every start attempt.
		/// </summary>
		protected override void SendStopExptCommand(LabInstrument instrument)
		{
			instrument.RunCommand(RemoteCommands.RAMPEN + RemoteCommands.TERMINATOR, false, 0, 3000);

			base.SendStopExptCommand(instrument);
			return;
		}
		

		/// <summary>
		/// Uses the first ECInstrument in the list. Parameter errors are shown and stop the run
		/// before anything is sent, while a missing instrument or link returns without a message.
		/// Any exception, including one from the start or stop commands, is caught here and shown
		/// in an error box.
		/// </summary>
		protected override void Run(List<LabInstrument> instrumentList, LabControl parentCtl, BackgroundWorker worker)
		{
			ECInstrument ecInst = null;
				try
				{
					foreach (ILabInstrument inst in instrumentList)
					{
						if (inst is ECInstrument)
						{
							ecInst = (ECInstrument)inst;
							break;
						}
					}

					string str = String.Empty;
					this.CheckParametersValidity(out str);
					if (str != String.Empty)
					{
						Utils.Message(str);
						return;
					}

					if (ecInst == null) return;
					ComLink port = ecInst.ActiveLink;

					if (port == null)
					{
						return;
					}

					base.Run(instrumentList, parentCtl, worker);

					//
					//	Send the detailed command to the instrument
					//
					TimeObservable duration = this.GetTotalStepTime();
					TimeObservable timeElapsed = this._elapsedTime.Clone() as TimeObservable;
					// In burst mode the stored _duration replaces the computed sweep time.
					if (BurstMode)
					{
						duration = this._duration;
					}

					ecInst.BurstMode = BurstMode;
					// Burst mode reaches the instrument only when _bClippedTime is set; otherwise
					// it is switched off whatever BurstMode says.
					if (!this._bClippedTime) ecInst.BurstMode = false;

					
					//
					//	<EC Technique> <Parameters>
					//
					try
					{
						SendStartExptCommand(ecInst);

						// SendStopExptCommand runs in the finally, so an exception still stops the
						// ramp before the error message.
						CommonDataProcessing(ecInst, timeElapsed, duration, worker, WaveType.eRamp);
					}
					finally
					{
						SendStopExptCommand(ecInst);
					}
				}
				catch(Exception ex)
				{
					Utils.Message(ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
				}

				return;

		}
		#region "Virtual Form Calculation"
		/// <summary>
		/// Returns the expected drive value at dTime for one sweep: v1 during settle, v2 once
		/// settle plus sweep time has passed, and a straight line in between; Cycles and T2 do not
		/// enter. With the defaults in potentiostat mode, settle is 100 msec and the sweep 10000
		/// msec, so at 5100 msec the step time is 5000 and the value is 0 + 100 * 5000 / 1000 = 500
		/// mV.
		/// </summary>
		public override StandardObservable CalculateVirtualForm(eFeedbackType etype, double dTime)
		{
			StandardObservable ret = null;

			double v1 = 0.0;
			double v2 = 0.0;
			double rate = 0.0;

			// convert time to milliseconds
			dTime = dTime / 1000.0;

			double totalTime = 0.0;
			if (eFeedbackType.ePotentiostatMode == etype)
			{
				ret = new VoltageObservable();
				ret.Unit = VoltageUnits.mV;

				v1 = this._E1.getValue(VoltageUnits.mV);
				v2 = this._E2.getValue(VoltageUnits.mV);
				rate = this._vrate.getValue(VRateUnits.mVps);
				// The rate is made negative when the sweep goes down, so E1 = 1000 mV and E2 = 0
				// give a line falling from 1000 mV.
				if (v1 > v2) rate *= -1;

				totalTime = Math.Abs(
					(this._E2.getValue(VoltageUnits.mV) - this._E1.getValue(VoltageUnits.mV))/this._vrate.getValue(VRateUnits.mVps));
			}
			else if (eFeedbackType.eGalvanostatMode == etype)
			{
				ret = new CurrentObservable();
				ret.Unit = CurrentUnits.mA;

				v1= this._I1.getValue(CurrentUnits.mA);
				v2 = this._I2.getValue(CurrentUnits.mA);
				rate = this._irate.getValue(ARateUnits.mAps);
				if (v1 > v2) rate *= -1;

				totalTime = Math.Abs(
					(this._I2.getValue(CurrentUnits.mA) - this._I1.getValue(CurrentUnits.mA))/this._irate.getValue(ARateUnits.mAps));
			}

			// convert to milliseconds
			totalTime = totalTime * 1000.0;

			double settle = this._settle.getValue(TimeUnits.msec);
			double retValue = 0.0;

			if (dTime < settle)
			{
				ret.Value = v1;
			}
			else if (dTime >= settle + totalTime)
			{
				ret.Value = v2;
			}
			else
			{
				// we are in the middle (and have been for a while
				double stepTime = dTime - settle;

				// stepTime is in msec while the rate is per second, hence the division by 1000.
				retValue = v1 + rate * stepTime / 1000.0;

				ret.Value = retValue;
			}

			return ret;

		}
		#endregion

	}
}
