/*
 * Holds the settings for an ECInstrument and shows them in a property grid: the current range,
 * auto range, the voltage and current output filters, and three child settings objects for control
 * loop, IR compensation and miscellaneous values. Each child gets this object as its parent at
 * construction, again after deserialization, and again in Init. Property setters send a changed
 * value to the attached instrument straight away unless BLocal is set. UpdateInstrument sends
 * every value at once and then asks each child to update itself. The range tables and static
 * voltage limits back the check and clamp helpers, which test values against the selected current
 * range.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;

using ECUtilLib;
using NORRELIXInstrumentPool;

namespace DorviDor
{
	[Serializable, TypeConverter(typeof(ECInstrumentSettings.ECsettingsConverter))]
	public class ECInstrumentSettings : CSettings
	{
		/// <summary>
		/// Lets the property grid expand the settings into their child properties. Converting to
		/// text yields an empty string, so the collapsed row shows no summary. Converting to this
		/// same type returns the object unchanged.
		/// </summary>
		private class ECsettingsConverter : ExpandableObjectConverter
		{
			public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
			{
				if (destinationType == typeof(ECInstrumentSettings))
				{
					return true;
				}
				return base.CanConvertTo(context, destinationType);
			}

			public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
			{
				if (destinationType == typeof(string) && value is ECInstrumentSettings)
				{
					return string.Empty;
				}
				if (destinationType == typeof(ECInstrumentSettings) && value is ECInstrumentSettings)
				{
					return value;
				}

				return base.ConvertTo(context, culture, value, destinationType);
			}
		}

		#region Static
		/// <summary>
		/// Voltage limits are in mV and voltage-rate limits in mV/s. They are static, so every
		/// instance shares them, and SetVoltageLimits, CheckVoltageRateRange and
		/// SetVoltageRateLimits read them.
		/// </summary>
		public static double MaxVoltage = 15000.0;
		public static double MinVoltage = -15000.0;
		public static double MinVoltageRate = 0.1;//mV/s
		public static double MaxVoltageRate = 10000000.0;// mv/s  

		/// <summary>
		/// Indexed by currentRangeIndex, which must stay within 0 to 9 or the getters below throw
		/// IndexOutOfRangeException. The values are in mA, since callers compare them with readings
		/// taken in mA.
		/// </summary>
		private static double[] _CurrentRangeTables = { 1.0e3, 100.0, 10.0, 1.0, 0.1, 0.01, 0.001, 0.0001, 0.00001, 0.000001 };

		/// <summary>
		/// This table and the next give the largest and smallest allowed current rate, in mA/s, for
		/// each range index; CheckCurrentRateRange reads both.
		/// </summary>
		private static double[] _maxRateTables = { 1.0e3, 200, 20.0, 2.0, 0.2, 0.02, 0.002, 0.0002, 0.00002, 0.000002 };

		private static double[] _minRateTables = { 1, 0.1, 0.01, 0.001, 0.0001, 0.00001, 0.000001, 0.0000001, 0.00000001, 0.000000001 };

		/// <summary>
		/// When true, property setters only store their value and do not send it to the instrument,
		/// so the instrument receives the values only through UpdateInstrument.
		/// </summary>
		private bool _bLocal = false;
		[Browsable(false)]
		public bool BLocal
		{
			get { return _bLocal; }
			set { _bLocal = value; }
		}

		/// <summary>
		/// Upper current bound for the selected range, in mA: the table value, doubled for every
		/// range except index 0. For example, index 2 gives 10.0 × 2 = 20 mA, while index 0 gives
		/// 1000 mA.
		/// </summary>
		public double GetMaxCurrent()
		{
			double retVal = _CurrentRangeTables[_currentRangeIndex];
			if (_currentRangeIndex != 0)
			{
				retVal *= 2;
			}
			return retVal;
		}

		public double GetMaxCurrentRate()
		{
			return _maxRateTables[_currentRangeIndex];
		}

		public double GetMinCurrentRate()
		{
			return _minRateTables[_currentRangeIndex];
		}

		/// <summary>
		/// Mirrors GetMaxCurrent, so the allowed current band is symmetric around zero; index 2
		/// allows -20 to 20 mA.
		/// </summary>
		public double GetMinCurrent()
		{
			return -1 * GetMaxCurrent();
		}

		private ECInstrument _instrument;
		[Browsable(false)]
		public ECAction Experiment
		{
			get { return _ecaction; }
			set { _ecaction = value; }
		}
		[Browsable(false)]
		public ECInstrument Instrument
		{
			get { return _instrument; }
			set { _instrument = value; }
		}

		/// <summary>
		/// Used when the settings belong to an experiment; the instrument stays null until
		/// SetInstrument, Init or UpdateInstrument attaches one. Each child is built with this
		/// object as parent, and IR compensation starts disabled.
		/// </summary>
		public ECInstrumentSettings(ECAction ecAction)
		{
			_ecaction = ecAction;
			_controlLoopSettings = new ControlLoopSettings(this);
			_irCompensationSettings = new IRCompensationSettings(this);
			_miscSettings = new CMiscSettings(this);
			_irCompensationSettings.Enabled = false;
		}

		private ECAction _ecaction;

		public void SetInstrument(ECInstrument instrument)
		{
			_instrument = instrument;
		}

		/// <summary>
		/// Used when the settings are tied directly to an instrument with no experiment.
		/// UpdateFeedbackMode and the currentRangeIndex setter then skip their validity checks,
		/// because _ecaction stays null.
		/// </summary>
		public ECInstrumentSettings(ECInstrument instrument)
			: base()
		{
			_instrument = instrument;
			_controlLoopSettings = new ControlLoopSettings(this);
			_irCompensationSettings = new IRCompensationSettings(this);
			_miscSettings = new CMiscSettings(this);
			_irCompensationSettings.Enabled = false;
		}
		#endregion

		#region Serialization, constructors, initialization   
		/// <summary>
		/// Custom serialization
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);

			// Key names here must match the ones read by the deserialization constructor below.
			info.AddValue("currentRangeIndex", _currentRangeIndex);
			info.AddValue("currentRangeAuto", _currentRangeAuto);

			ECInstrumentSettings temp = _controlLoopSettings.GetParent();
			_controlLoopSettings.SetParent(temp);
			info.AddValue("controlLoopSettings", _controlLoopSettings);
			_controlLoopSettings.SetParent(temp);

			info.AddValue("irCompensationSettings", _irCompensationSettings);
			info.AddValue("miscSettings", _miscSettings);
			info.AddValue("filterEType", _filterEType);
			info.AddValue("filterIType", _filterIType);
		}

		/// <summary>
		/// Custom deserialization
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		protected ECInstrumentSettings(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			// SerializationInfo.GetValue throws SerializationException for any key absent from the
			// stream, so every key written by GetObjectData must be present. The control loop
			// child is not reparented here; Init sets the parent of all three children.
			_currentRangeIndex = (int)info.GetValue("currentRangeIndex", typeof(int));
			_currentRangeAuto = (bool)info.GetValue("currentRangeAuto", typeof(bool));
			_controlLoopSettings = (ControlLoopSettings)info.GetValue("controlLoopSettings", typeof(ControlLoopSettings));
			_irCompensationSettings = (IRCompensationSettings)info.GetValue("irCompensationSettings", typeof(IRCompensationSettings));
			_irCompensationSettings.SetParent(this);
			_miscSettings = (CMiscSettings)info.GetValue("miscSettings", typeof(CMiscSettings));
			_miscSettings.SetParent(this);
			_filterEType = (int)info.GetValue("filterEType", typeof(int));
			_filterIType = (int)info.GetValue("filterIType", typeof(int));
		}

		/// <summary>
		/// Brings the object into a usable state after construction or deserialization. It fills in
		/// any missing child, points all three children at this object, and attaches a default
		/// instrument if none is set. Only then does it reapply the control loop's feedback type,
		/// which reads _controlLoopSettings and so needs it to exist.
		/// </summary>
		public void Init()
		{
			if (_controlLoopSettings == null)
			{
				_controlLoopSettings = new ControlLoopSettings(this);
			}
			if (_irCompensationSettings == null)
			{
				_irCompensationSettings = new IRCompensationSettings(this);
			}
			if (_miscSettings == null)
			{
				_miscSettings = new CMiscSettings(this);
			}

			_controlLoopSettings.SetParent(this);
			_irCompensationSettings.SetParent(this);
			MiscSettings.SetParent(this);

			if (Instrument == null)
			{
				Instrument = new ECInstrument();
			}
			UpdateFeedbackMode(_controlLoopSettings.feedbacktype);
		}

        #endregion

        #region Update methods

        public override bool UpdateInstrument(LabInstrument labinstrument)
        {
            // Set all instrument properties here!
            bool retVal = true;
			// The cast sits outside the try, so passing a different instrument type throws to the
			// caller instead of returning false. A null instrument skips the direct calls but
			// still lets the children update.
			ECInstrument instrument = (ECInstrument)labinstrument;

            try
            {
				_instrument = instrument;
				if (_instrument != null)
				{
					_instrument.SetFilterEType(_filterEType);
					_instrument.SetFilterIType(_filterIType);
					_instrument.SetAutoRange(_currentRangeAuto);
					// The instrument call takes the index plus one, so index 0 is sent as 1 and
					// index 9 as 10.
					_instrument.SetIVRange(_currentRangeIndex + 1);
				}
				// Reads the positive feedback value and writes it back, so that property's setter
				// runs again.
				float rateI = this.IRCompensationSettings.PositiveFeedbackSettings.PositiveFeedback;
				this.IRCompensationSettings.PositiveFeedbackSettings.PositiveFeedback = rateI;
				_miscSettings.UpdateInstrument();
				_irCompensationSettings.UpdateInstrument();
				_controlLoopSettings.UpdateInstrument();
			}
			catch (Exception)
			{
				// Any exception from the instrument calls or from a child's update ends here, and
				// the method reports false.
				retVal = false;
			}

			return retVal;
        }
        #endregion

        #region checkers

        /// <summary>
        /// Clamps value into MinVoltage..MaxVoltage, compared in mV, and writes the result into V.
        /// Out of range, V is set to the limit in mV, converted back to the unit V had before, and
        /// false is returned. For example, 20 V is 20000 mV, above 15000, so V becomes 15000 mV
        /// expressed in V's former unit. In range, value and unit are copied into V and true is
        /// returned.
        /// </summary>
        public bool SetVoltageLimits(VoltageObservable value, VoltageObservable V)
        {
			if (value.getValue(VoltageUnits.mV) > MaxVoltage)
				{
					VoltageUnits tempUnits = V.Unit;
					V.Value = MaxVoltage;
					V.Unit = VoltageUnits.mV;
					V.ConvertTo(tempUnits);
					return false;
				}

            else
				if (value.getValue(VoltageUnits.mV) < MinVoltage)
				{
					VoltageUnits tempUnits = V.Unit;
					V.Value = MinVoltage;
					V.Unit = VoltageUnits.mV;
					V.ConvertTo(tempUnits);
					return false;
				}
				else
				{
					V.Value = value.Value;
					V.Unit = value.Unit;
					return true;
				}
        }

        /// <summary>
        /// Same clamping for currents against the selected range, but with no return value and the
        /// clamped result left in mA. At range index 3 the band is ±2 mA, so an input of 5 mA
        /// yields I = 2 mA.
        /// </summary>
        public void SetCurrentLimits(CurrentObservable value, CurrentObservable I)
        {
            if (value.getValue(CurrentUnits.mA) > GetMaxCurrent())
            {
                I.Value = GetMaxCurrent();
                I.Unit = CurrentUnits.mA;
            }

            else if (value.getValue(CurrentUnits.mA) < GetMinCurrent())
            {
                I.Value = GetMinCurrent();
                I.Unit = CurrentUnits.mA;
            }
            else
            {
                I.Value = value.Value;
                I.Unit = value.Unit;
            }
        }

		/// <summary>
		/// Bounds are inclusive, so exactly ±GetMaxCurrent() passes.
		/// </summary>
		public bool CheckCurrentRange(CurrentObservable ob)
		{
			double value = ob.getValue(CurrentUnits.mA);
			if (value > GetMaxCurrent() || value < GetMinCurrent())
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Tests the magnitude, so the sign of the rate is ignored, and a zero rate always fails
		/// because every minimum in the table is above zero. At index 3 the accepted band is 0.001
		/// to 2.0 mA/s.
		/// </summary>
		public bool CheckCurrentRateRange(ARateObservable ob)
		{
			double value = ob.getValue(ARateUnits.mAps);
			if (Math.Abs(value) > GetMaxCurrentRate() || Math.Abs(value) < GetMinCurrentRate())
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Same magnitude test against the static voltage-rate limits, 0.1 to 10,000,000 mV/s by
		/// default; a zero rate fails here too.
		/// </summary>
		public bool CheckVoltageRateRange(VRateObservable ob)
		{
			double value = ob.getValue(VRateUnits.mVps);

			if (Math.Abs(value) > MaxVoltageRate || Math.Abs(value) < MinVoltageRate)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Unlike CheckVoltageRateRange, this compares the signed rate, so a negative rate is
		/// clamped to MinVoltageRate. The lower bound is loosened by 1e-8 mV/s, so a value that
		/// lands just below 0.1 after unit conversion is kept as entered rather than clamped.
		/// </summary>
		public bool SetVoltageRateLimits(VRateObservable value, VRateObservable vrate)
		{
			if (value.getValue(VRateUnits.mVps) > MaxVoltageRate)
			{
				vrate.Value = MaxVoltageRate;
				vrate.Unit = VRateUnits.mVps;
				return false;
			}

			else if (value.getValue(VRateUnits.mVps) < (MinVoltageRate - 0.00000001))
			{
				vrate.Value = MinVoltageRate;
				vrate.Unit = VRateUnits.mVps;
				return false;
			}
			else
			{
				vrate.Value = value.Value;
				vrate.Unit = value.Unit;
				return true;
			}
		}

		/// <summary>
		/// Galvanostat mode turns auto range off by writing the field directly, so neither the
		/// instrument nor the read-only state of the range index is updated. The experiment then
		/// validates its parameters and shows any error. In every mode the experiment is told of
		/// the new feedback type.
		/// </summary>
		public void UpdateFeedbackMode(eFeedbackType feedbackType)
		{
			if (feedbackType == eFeedbackType.eGalvanostatMode)
			{
				_currentRangeAuto = false;
				if (_ecaction != null)
				{
					string errorMessage = string.Empty;
					if (_ecaction.CheckParametersValidity(out errorMessage) == false)
					{
						Utils.Message(errorMessage);
					}
				}
			}
            if (_ecaction != null)
            {
                _ecaction.UpdateFeedbackMode(feedbackType);
            }
		}
        #endregion

        #region Properties/UI

		private bool _currentRangeAuto;
		private int _currentRangeIndex;

		[ReadOnly(false)]
		[DisplayName("Current Range Auto")]
		[Description("Enable/Disable I/V Range Auto")]
		[Category("Instrument Settings")]
		[RefreshPropertiesAttribute(RefreshProperties.All)]
		public bool currentRangeAuto
		{
			get { return _currentRangeAuto; }
			set
			{
				_currentRangeAuto = value;
				// Makes the range index read-only in the property grid while auto range is on, and
				// editable when it is off; RefreshProperties.All makes the grid pick up the
				// change.
				AttributeHelper.SetReadOnly(this, "currentRangeIndex", value);
				if ((_instrument != null) && (_bLocal == false))
				{
					_instrument.SetAutoRange(_currentRangeAuto);
				}
			}
		}

		private CMiscSettings _miscSettings;
		/// <summary>
		/// Miscellaneous settings
		/// </summary>
        
		[Category("Instrument Settings")]
		[DisplayName("Miscellaneous Settings")]
		[Description("Miscellaenous")]
		[RefreshPropertiesAttribute(RefreshProperties.All)]
		public CMiscSettings MiscSettings
		{
			get { return _miscSettings; }
			set { _miscSettings = value; }
		}

		private IRCompensationSettings _irCompensationSettings;

        [Category("Instrument Settings")]
        [DisplayName("IR Compensation Settings")]
        [Description("IR Compensation")]
        [RefreshPropertiesAttribute(RefreshProperties.All)]
        public IRCompensationSettings IRCompensationSettings
        {
            get { return _irCompensationSettings; }
            set { _irCompensationSettings = value; }
        }

		private ControlLoopSettings _controlLoopSettings;
		[Category("Instrument Settings")]
		[DisplayName("Control Loop Settings")]
		[Description("Control Loop")]
		[RefreshPropertiesAttribute(RefreshProperties.All)]
		public ControlLoopSettings ControlLoopSettings
		{
			get { return _controlLoopSettings; }
			set { _controlLoopSettings = value; }
		}

		private int _filterEType;
        [Category("Instrument Settings")]
        [DisplayName("Output Filter:Voltage")]
        [Description("Select voltage output filter")]
        [TypeConverter(typeof(FilterTypeConverter))]
		[RefreshPropertiesAttribute(RefreshProperties.All)]
		public int filterEType
		{
			get { return _filterEType; }
			set
			{
				_filterEType = value;
				// Sent to the instrument at once unless the settings are local; otherwise only
				// UpdateInstrument sends it. The current filter setter below follows the same
				// rule.
				if ((_instrument != null) && (_bLocal == false))
				{
					_instrument.SetFilterEType(_filterEType);
				}
			}
		}

		private int _filterIType;
        [Category("Instrument Settings")]
        [DisplayName("Output Filter:Current")]
        [Description("Select current output filter")]
        [TypeConverter(typeof(FilterTypeConverter))]
		[RefreshPropertiesAttribute(RefreshProperties.All)]
		public int filterIType
		{
			get { return _filterIType; }
			set
			{
				_filterIType = value;
				if ((_instrument != null) && (_bLocal == false))
				{
					_instrument.SetFilterIType(_filterIType);
				}
			}
		}

		[ReadOnly(false)]
		[DisplayName("Current Range")]
		[Description("Select current range")]
		[Category("Instrument Settings")]
		[TypeConverter(typeof(CurrentRangeConverter))]
		[RefreshPropertiesAttribute(RefreshProperties.All)]
		public int currentRangeIndex
		{
			get { return _currentRangeIndex; }
			set
			{
				
				// The new index is stored before the experiment's validity check runs. If the
				// check fails, the message is shown and the setter returns with that index still
				// stored but not sent to the instrument.
				_currentRangeIndex = value;
				string message;
				if (_ecaction != null)
				{
					message = string.Empty;
					if (_ecaction.CheckParametersValidity(out message) == false)
					{
						Utils.Message(message);
						return;
					}
				}

				_currentRangeIndex = value;
				
				if ((_instrument != null) && (_bLocal == false))
				{
					_instrument.SetIVRange(_currentRangeIndex + 1);
				}


				// As in UpdateInstrument, writes the positive feedback value back to itself so its
				// setter runs again after the range change.
				float rateI = this.IRCompensationSettings.PositiveFeedbackSettings.PositiveFeedback;
				this.IRCompensationSettings.PositiveFeedbackSettings.PositiveFeedback = rateI;
			}//end set
		}

        public override string ToString()
        {
            return "(...)";
        }

		#endregion
	}//end class ECInstrumentSettings
}//end namespace
