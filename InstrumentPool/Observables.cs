using System;
using System.ComponentModel;

namespace NORRELIXInstrumentPool
{
    /// <summary>
    /// A value with its unit and the tag that names it.
    /// </summary>
    [Serializable]
    [TypeConverter(typeof(LabObservableConverter))]
    public abstract class LabObservable : ICloneable
    {
        private string _tag = string.Empty;
        private LabUnits _unit = LabUnits.None;

        public string Tag
        {
            get { return _tag; }
            set { _tag = value ?? string.Empty; }
        }

        /// <summary>
        /// Setting the unit only relabels the value; ConvertTo converts it.
        /// </summary>
        public LabUnits Unit
        {
            get { return _unit; }
            set { _unit = value ?? LabUnits.None; }
        }

        /// <summary>
        /// The number in the current unit.
        /// </summary>
        public abstract double Value { get; set; }

        /// <summary>
        /// The kind of value, given by its unit.
        /// </summary>
        public virtual ObservableType Type
        {
            get { return _unit.ObservableType; }
        }

        /// <summary>
        /// The value converted into the given unit.
        /// </summary>
        public virtual double getValue(LabUnits units)
        {
            return LabUnits.Convert(Value, _unit, units);
        }

        /// <summary>
        /// The value as the info describes it: in the info's units.
        /// </summary>
        public virtual double getValue(ObservableInfo info)
        {
            return getValue(info.Units);
        }

        /// <summary>
        /// Converts the value into the given unit and keeps it in that unit.
        /// </summary>
        public virtual void ConvertTo(LabUnits units)
        {
            Value = getValue(units);
            Unit = units;
        }

        /// <summary>
        /// Takes the value from a data point; each kind of observable knows its field.
        /// </summary>
        public virtual void UpdateValue(LabDataPoint point)
        {
        }

        public virtual void UpdateValue(double value, LabUnits units)
        {
            Value = value;
            Unit = units;
        }

        /// <summary>
        /// A copy of the same runtime type.
        /// </summary>
        public virtual object Clone()
        {
            return MemberwiseClone();
        }

        public override string ToString()
        {
            return (Value.ToString() + " " + Unit).TrimEnd();
        }

        /// <summary>
        /// The operators give a new observable with the left operand's tag and unit.
        /// </summary>
        public static LabObservable operator +(LabObservable a, LabObservable b)
        {
            return a.WithValue(a.Value + b.getValue(a.Unit));
        }

        public static LabObservable operator -(LabObservable a, LabObservable b)
        {
            return a.WithValue(a.Value - b.getValue(a.Unit));
        }

        public static LabObservable operator *(LabObservable a, double b)
        {
            return a.WithValue(a.Value * b);
        }

        private LabObservable WithValue(double value)
        {
            LabObservable result = (LabObservable)Clone();
            result.Value = value;
            return result;
        }
    }

    /// <summary>
    /// An observable holding a double.
    /// </summary>
    [Serializable]
    public class StandardObservable : LabObservable
    {
        protected double _value;

        public StandardObservable()
        {
        }

        public StandardObservable(string tag, double value, LabUnits unit)
        {
            Tag = tag;
            _value = value;
            Unit = unit;
        }

        public override double Value
        {
            get { return _value; }
            set { _value = value; }
        }
    }

    [Serializable]
    public class TimeObservable : StandardObservable
    {
        public TimeObservable() : base(string.Empty, 0, TimeUnits.sec) { }
        public TimeObservable(double value, TimeUnits unit) : base(string.Empty, value, unit) { }
        public TimeObservable(string tag, double value, TimeUnits unit) : base(tag, value, unit) { }

        /// <summary>
        /// Sets value and unit together.
        /// </summary>
        public void Assign(double value, LabUnits unit)
        {
            _value = value;
            Unit = unit;
        }

        /// <summary>
        /// Adds another time to this one.
        /// </summary>
        public void Add(TimeObservable other)
        {
            _value += other.getValue(Unit);
        }
    }

    [Serializable]
    public class VoltageObservable : StandardObservable
    {
        public VoltageObservable() : base(string.Empty, 0, VoltageUnits.V) { }
        public VoltageObservable(double value, VoltageUnits unit) : base(string.Empty, value, unit) { }
        public VoltageObservable(string tag, double value, VoltageUnits unit) : base(tag, value, unit) { }
    }

    [Serializable]
    public class CurrentObservable : StandardObservable
    {
        public CurrentObservable() : base(string.Empty, 0, CurrentUnits.A) { }
        public CurrentObservable(double value, CurrentUnits unit) : base(string.Empty, value, unit) { }
        public CurrentObservable(string tag, double value, CurrentUnits unit) : base(tag, value, unit) { }
    }

    [Serializable]
    public class FrequencyObservable : StandardObservable
    {
        public FrequencyObservable(double value, FrequencyUnits unit) : base(string.Empty, value, unit) { }
        public FrequencyObservable(string tag, double value, FrequencyUnits unit) : base(tag, value, unit) { }
    }

    [Serializable]
    public class ResistanceObservable : StandardObservable
    {
        public ResistanceObservable(double value, ResistanceUnits unit) : base(string.Empty, value, unit) { }
        public ResistanceObservable(string tag, double value, ResistanceUnits unit) : base(tag, value, unit) { }
    }

    [Serializable]
    public class PhaseObservable : StandardObservable
    {
        public PhaseObservable(double value, AngleUnits unit) : base(string.Empty, value, unit) { }
        public PhaseObservable(string tag, double value, AngleUnits unit) : base(tag, value, unit) { }
    }

    [Serializable]
    public class TemperatureObservable : StandardObservable
    {
        public TemperatureObservable(double value, TemperatureUnits unit) : base(string.Empty, value, unit) { }
        public TemperatureObservable(string tag, double value, TemperatureUnits unit) : base(tag, value, unit) { }
    }

    [Serializable]
    public class AreaObservable : StandardObservable
    {
        public AreaObservable(double value, AreaUnits unit) : base(string.Empty, value, unit) { }
    }

    /// <summary>
    /// A voltage scan rate.
    /// </summary>
    [Serializable]
    public class VRateObservable : StandardObservable
    {
        public VRateObservable(double value, VRateUnits unit) : base(string.Empty, value, unit) { }
    }

    /// <summary>
    /// A current scan rate.
    /// </summary>
    [Serializable]
    public class ARateObservable : StandardObservable
    {
        public ARateObservable(double value, ARateUnits unit) : base(string.Empty, value, unit) { }
    }

    /// <summary>
    /// An observable holding a 32-bit word, such as a state word.
    /// </summary>
    [Serializable]
    public class GenericUInt32Observable : LabObservable
    {
        protected uint _value;

        public GenericUInt32Observable(string tag, uint value, NumericalUnits unit)
        {
            Tag = tag;
            _value = value;
            Unit = unit;
        }

        public override double Value
        {
            get { return _value; }
            set { _value = (uint)value; }
        }
    }
}
