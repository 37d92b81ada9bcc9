/*
 * Turns the fields of an ECDataPoint into typed observables. Each EC*Observable takes one reading
 * (time, voltage, current, RTD temperature, SAux, Aux1 to Aux3) from the point in UpdateValue and
 * fixes its unit; a point of any other LabDataPoint type leaves it unchanged. StateObservable
 * holds the instrument's 32-bit state word and decodes flags from it through bit masks.
 * ECStateObservable fills that word by copying it from the point's own State observable. Frequency
 * values do not come from a data point; they arrive as plain doubles through the
 * UpdateValue(double, LabUnits) overload.
 */
using System;
using NORRELIXInstrumentPool;

namespace DorviDor
{
    [Serializable()]
    public class ECTimeObservable : TimeObservable, ICloneable
    {
        #region ICloneable Members

        public ECTimeObservable(String _tag, double _value, TimeUnits _unit) : base(_tag,  _value,  _unit) { }
        public ECTimeObservable(double _value, TimeUnits _unit) : base(_value, _unit) {}
        /// <summary>
        /// Only ECDataPoint instances are read. For any other point the as-cast yields null and
        /// both value and unit stay as they were. A successful update relabels the value in
        /// microseconds whatever unit the constructor was given, so readers should treat the stored
        /// number as usec afterwards.
        /// </summary>
        public override void UpdateValue(LabDataPoint point) {
            ECDataPoint ecPoint = point as ECDataPoint;
            if (ecPoint != null)
            {
                this._value = ecPoint.Time;
                base.Unit = (LabUnits)TimeUnits.usec;
            }
        }

        #endregion
    }

    [Serializable()]
    public class ECVoltageObservable : VoltageObservable, ICloneable
    {
        #region ICloneable Members

        public ECVoltageObservable(String _tag, double _value, VoltageUnits _unit) : base(_tag,  _value,  _unit) { }
        public ECVoltageObservable(double _value, VoltageUnits _unit) : base(_value, _unit) {}
        /// <summary>
        /// As with time, a non-EC point is ignored, and a successful update relabels the value in
        /// volts regardless of the constructor's unit.
        /// </summary>
        public override void UpdateValue(LabDataPoint point)
        {
            ECDataPoint ecPoint = point as ECDataPoint;
            if (ecPoint != null)
            {
                this._value = ecPoint.Voltage;
                base.Unit = (LabUnits)VoltageUnits.V;
            }
        }

        #endregion
    }

    [Serializable()]
    public class ECCurrentObservable : CurrentObservable, ICloneable
    {
        #region ICloneable Members

        public ECCurrentObservable(String _tag, double _value, CurrentUnits _unit) : base(_tag,  _value,  _unit) { }
        public ECCurrentObservable(double _value, CurrentUnits _unit) : base(_value, _unit) {}
        /// <summary>
        /// The current reading replaces the value and is always labelled in amperes after an update
        /// from an ECDataPoint.
        /// </summary>
        public override void UpdateValue(LabDataPoint point)
        {
            ECDataPoint ecPoint = point as ECDataPoint;
            if (ecPoint != null)
            {
                this._value = ecPoint.Current;
                base.Unit = (LabUnits)CurrentUnits.A;
            }
        }
        #endregion
    }

    [Serializable()]
    public class ECTemperatureObservable : TemperatureObservable, ICloneable
    {
        #region ICloneable Members

        public ECTemperatureObservable(String _tag, double _value, TemperatureUnits _unit) : base(_tag,  _value,  _unit) { }
        public ECTemperatureObservable(double _value, TemperatureUnits _unit) : base(_value, _unit) {}
        /// <summary>
        /// The temperature comes from the point's RTD reading and is labelled in degrees Celsius on
        /// every successful update.
        /// </summary>
        public override void UpdateValue(LabDataPoint point)
        {
            ECDataPoint ecPoint = point as ECDataPoint;
            if (ecPoint != null)
            {
                this._value = ecPoint.RTD;
                base.Unit = (LabUnits)TemperatureUnits.celcius;
            }
        }
        #endregion
    }

    /// <summary>
    /// State bit mappings.
    /// </summary>
    [Serializable()]
    public class StateObservable : GenericUInt32Observable, ICloneable
    {
        /// <summary>
        /// State reads and writes the base _value field directly, so every mask below is applied to
        /// this same 32-bit word.
        /// </summary>
        public uint State
        {
            get { return _value; }
            set { _value = value; }
        }


        //bit mask
        public const UInt32 ACMask = 0x01;
        public const UInt32 CIStateMask = 0x02;
        public const UInt32 lineSyncMask = 0x04;
        public const UInt32 compLimitMask = 0x08;
        /// <summary>
        /// i2vRangeMask covers four bits (4 to 7), so the I-to-V range is a field of values 0 to 15
        /// rather than a flag. vmeterRangeMask 0x700 covers bits 8 to 10.
        /// </summary>
        public const UInt32 i2vRangeMask = 0xF0;
        public const UInt32 vmeterRangeMask = 0x700;
        public const UInt32 rampActiveMask = 0x800;
        public const UInt32 rampCycleMask = 0x1000;
        public const UInt32 reserved13 = 0x2000;
        public const UInt32 frequencyMask = 0x4000;
        /// <summary>
        /// dataAveExpMask spans bits 15 to 18 (0xF shifted left by 15 is 0x78000), matching
        /// dataAveExpBit 15 with width dataAveExpBitNumber 4.
        /// </summary>
        public const UInt32 dataAveExpMask = 0x78000;
        public const UInt32 pulseActiveMask = 0x80000;
        public const UInt32 stepMarkerMask = 0x100000;
        public const UInt32 stepCycleMask = 0x200000;
        public const UInt32 arbActiveMask = 0x400000;
        public const UInt32 arbCycleMask = 0x800000;

        /// <summary>
        /// The top byte, bits 24 to 31, holds the sample counter; compareStatus masks it away so a
        /// changing counter does not make two frames differ.
        /// </summary>
        public const UInt32 SampleCounterMask = 0xFF000000;
        private const UInt32 CurrentIndexMask = 0xF00;
        private const UInt32 VoltageIndexMask = 0xE0;

        //bit locations
        public const UInt16 ACMaskBit = 0;
        /// <summary>
        /// In this group each *Bit constant is the lowest bit of a field and *BitNumber is its
        /// width, so the mask equals ((1 &lt;&lt; width) - 1) &lt;&lt; bit. For example,
        /// i2vRangeBit 4 with width 4 gives 0xF &lt;&lt; 4 = 0xF0, and vmeterRangeBit 8 with width
        /// 3 gives 0x7 &lt;&lt; 8 = 0x700.
        /// </summary>
        public const UInt16 ACMaskBitNumber = 1;

        public const UInt16 CIStateBit = 1;
        public const UInt16 CIStateBitNumber = 1;
        public const UInt16 lineSyncBit = 2;
        public const UInt16 lineSyncBitNumber = 1;
        public const UInt16 compLimitBit = 3;
        public const UInt16 compLimitBitNumber = 1;
        public const UInt16 i2vRangeBit = 4;
        public const UInt16 i2vRangeBitNumber = 4;
        public const UInt16 vmeterRangeBit = 8;
        public const UInt16 vmeterRangeBitNumber = 3;
        public const UInt16 rampActiveBit = 11;
        public const UInt16 rampActiveBitNumber = 1;
        public const UInt16 rampCycleBit = 12;
        public const UInt16 rampCycleBitNumber = 1;

        //bit mask for data averaging and exponential filtering
        private const UInt16 dataAveExpBit = 15;
        private const UInt16 dataAveExpBitNumber = 4;
        private const UInt16 pulseActiveBit = 19;
        private const UInt16 pulseActiveBitNumber = 1;
        private const UInt16 stepMarkerBit = 20;
        private const UInt16 stepMarkerBitNumber = 1;
        private const UInt16 arbActiveBit = 21;
        private const UInt16 arbActiveBitNumber = 1;
        private const UInt16 arbCycleBit = 22;
        private const UInt16 arbCycleBitNumber = 1;

        //sample and element counter mask
        private const UInt16 SampleCounterBit = 22;
        private const UInt16 SampleCounterBitNumber = 4;
        #region ICloneable Members
        /// <summary>
        /// For a StateBit request the info must be an ECStateBitObservableInfo, otherwise the cast
        /// throws; its Mask selects the bits, and any set bit under the mask gives 1, none gives 0.
        /// Example: State 0x00080805 with mask 0x80000 (pulse active) returns 1, with mask 0x1000
        /// (ramp cycle) returns 0. Any other observable type returns the whole word as a number.
        /// </summary>
        public override double getValue(ObservableInfo info)
        {
            if (info.Type == ObservableType.StateBit)
            {
                return (State & ((ECStateBitObservableInfo)info).Mask) > 0 ? 1 : 0;
            }
            else return Value;
        }

        /// <summary>
        /// The state word has no physical unit, so the requested unit is ignored and Value is
        /// returned unchanged.
        /// </summary>
        public override double getValue(LabUnits _units)
        {
            return this.Value;
        }

        public override Object Clone()
        {
            // The clone is of this object's own type (an ECStateObservable stays one) and copies
            // the state word, Unit and Tag.
            StateObservable clone = (StateObservable)MemberwiseClone();
        
                clone.Unit = this.Unit;
                clone.Tag = this.Tag;
            
            return clone;
        }

        public override void ConvertTo(LabUnits _units)
        {
            throw new NotImplementedException();
        }

        #endregion
        /// <summary>
        /// Return the AC power status (on/off)
        /// </summary>
        public bool ACSwitchOpen
        {
            get{ return ((this.State & ACMask) != 0); }
        }

        /// <summary>
        /// returns the edge marker of the data
        /// </summary>
        public bool GetEdgeMarker()
        {
            // The edge marker is bit 20 (stepMarkerMask 0x100000); like the other flag getters,
            // any nonzero result of the mask counts as true, e.g. State 0x00100000 gives true.
            uint marker = State & stepMarkerMask;
            return marker != 0;
        }

        /// <summary>
        /// Return the status of the pulse generator
        /// </summary>
        public bool GetPulseGeneratorStatus()
        {
            uint marker = this.State & pulseActiveMask;
            return marker != 0;
        }

        /// <summary>
        /// Return the status of the ramp generator
        /// </summary>
        public bool GetRampGeneratorStatus()
        {
            uint marker = this.State & rampActiveMask;
            return marker != 0;
        }

        /// <summary>
        /// Return the ramp cycle status
        /// </summary>
        public bool GetRampCycleStatus()
        {
            uint marker = this.State & rampCycleMask;
            return marker != 0;
        }

        /// <summary>
        /// Frequency toggle bit
        /// </summary>
        public bool GetFrequencyToggleBit()
        {
            // The frequency toggle is bit 14 (0x4000).
            uint frequencyFlag = this.State & frequencyMask;
            return frequencyFlag != 0;
        }

        private int GetCurrentIndex()
        {
            return _CurrentIndex;
        }

        private int GetVoltageIndex()
        {
            return ((int)(this.State & VoltageIndexMask)) >> 4;
        }
        private int _CurrentIndex;
        private int _VoltageIndex;

        private int VoltageIndex
        {
            get { return _VoltageIndex; }
        }
        #region Constructors
        /// <summary>
        /// A word built from a raw value gets an empty tag and the NumericalUnits.N unit; the tag
        /// constructor below starts the word at 0 instead.
        /// </summary>
        public StateObservable( uint uState)
            : base(string.Empty, uState, NumericalUnits.N)
        {
            
        }


        public StateObservable(string tag)
            : base(tag, (uint)0, NumericalUnits.N)
        {
        }
        #endregion
        #region IObservable Members

        /// <summary>
        /// Reports GenericUInt32 for the whole word; single flags are read separately through
        /// getValue with a StateBit info.
        /// </summary>
        public override ObservableType Type
        {
            get { return ObservableType.GenericUInt32; }
        }

        /// <summary>
        /// Only the low 24 bits are compared, so frames whose flags match but whose sample counters
        /// differ are equal. For example, 0x01000805 and 0x02000805 both reduce to 0x000805 and
        /// return true. A null Framestate throws NullReferenceException.
        /// </summary>
        public bool compareStatus(StateObservable Framestate) {
            uint myState = this.State & 0x00FFFFFF;
            uint theirState = Framestate.State & 0x00FFFFFF;
            return (myState == theirState);
        }

        #endregion
    }
    [Serializable()]
    public class ECStateObservable : StateObservable
    {
        #region ICloneable Members
        public ECStateObservable(String _tag) : base(_tag) { }
        public ECStateObservable(uint state) : base(state) { }
        /// <summary>
        /// Copies only the raw word from the point's State observable; this observable's tag and
        /// unit stay as constructed, and non-EC points are ignored.
        /// </summary>
        public override void UpdateValue(LabDataPoint point)
        {
            ECDataPoint ecPoint = point as ECDataPoint;
            if (ecPoint != null)
            {
                this.State = ecPoint.State.State;
            }
        }
        #endregion
    }



    [Serializable()]
    public class ECSAUXObservable : VoltageObservable, ICloneable
    {
        #region ICloneable Members

        public ECSAUXObservable(String _tag, double _value, VoltageUnits _unit) : base(_tag,  _value,  _unit) { }
        public ECSAUXObservable(double _value, VoltageUnits _unit) : base(_value, _unit) {}
        /// <summary>
        /// SAux, Aux1, Aux2 and Aux3 are separate voltage channels of the point. Each class here
        /// reads exactly one of them and labels it in volts.
        /// </summary>
        public override void UpdateValue(LabDataPoint point)
        {
            ECDataPoint ecPoint = point as ECDataPoint;
            if (ecPoint != null)
            {
                this._value = ecPoint.SAux;
                base.Unit = (LabUnits)VoltageUnits.V;
            }
        }
        #endregion
    }

    [Serializable()]
    public class ECAUX1Observable : VoltageObservable, ICloneable
    {
        #region ICloneable Members

        public ECAUX1Observable(String _tag, double _value, VoltageUnits _unit) : base(_tag,  _value,  _unit) { }
        public ECAUX1Observable(double _value, VoltageUnits _unit) : base(_value, _unit) {}
        public override void UpdateValue(LabDataPoint point)
        {
            ECDataPoint ecPoint = point as ECDataPoint;
            if (ecPoint != null)
            {
                this._value = ecPoint.Aux1;
                base.Unit = (LabUnits)VoltageUnits.V;
            }
        }
        #endregion
    }

    [Serializable()]
    public class ECAUX2Observable : VoltageObservable, ICloneable
    {
        #region ICloneable Members

        public ECAUX2Observable(String _tag, double _value, VoltageUnits _unit) : base(_tag,  _value,  _unit) { }
        public ECAUX2Observable(double _value, VoltageUnits _unit) : base(_value, _unit) {}
        public override void UpdateValue(LabDataPoint point)
        {
            ECDataPoint ecPoint = point as ECDataPoint;
            if (ecPoint != null)
            {
                this._value = ecPoint.Aux2;
                base.Unit = (LabUnits)VoltageUnits.V;
            }
        }
        #endregion
    }

    [Serializable()]
    public class ECAUX3Observable : VoltageObservable, ICloneable
    {
        #region ICloneable Members

        public ECAUX3Observable(String _tag, double _value, VoltageUnits _unit) : base(_tag,  _value,  _unit) { }
        public ECAUX3Observable(double _value, VoltageUnits _unit) : base(_value, _unit) {}
        public override void UpdateValue(LabDataPoint point)
        {
            ECDataPoint ecPoint = point as ECDataPoint;
            if (ecPoint != null)
            {
                this._value = ecPoint.Aux3;
                base.Unit = (LabUnits)VoltageUnits.V;
            }
        }
        #endregion
    }

    [Serializable()]
    public class ECFrequencyObservable : FrequencyObservable, ICloneable
    {
        #region ICloneable Members

        public ECFrequencyObservable(String _tag, double _value, FrequencyUnits _unit) : base(_tag,  _value,  _unit) { }
        public ECFrequencyObservable(double _value, FrequencyUnits _unit) : base(_value, _unit) { }

        /// <summary>
        /// The units argument plays no part in the result: value is stored as given and labelled
        /// Hz, so callers must already supply hertz.
        /// </summary>
        public override void UpdateValue(double value, LabUnits units)
        {
            this._value = value;
            base.Unit = (LabUnits)FrequencyUnits.Hz;
        }
        #endregion
    }
}
