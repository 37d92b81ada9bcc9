using System;
using System.Collections.Generic;

namespace NORRELIXInstrumentPool
{
    public enum TimeUnits { usec, msec, sec }
    public enum VoltageUnits { mV, V }
    public enum CurrentUnits { nA, uA, mA, A }
    public enum FrequencyUnits { uHz, Hz, kHz }
    public enum ResistanceUnits { Ohm, kOhm }
    public enum AngleUnits { Degrees }
    public enum TemperatureUnits { celcius }
    public enum AreaUnits { sqcm }
    public enum VRateUnits { uVps, mVps }
    public enum ARateUnits { mAps }

    /// <summary>
    /// A unit: a member of one of the unit-kind enums, or no unit at all (None). Each kind converts
    /// to LabUnits implicitly, so `LabUnits u = TimeUnits.msec;` works, and back by a cast
    /// (implicitly for volts and amps), which throws when the kinds differ.
    /// </summary>
    [Serializable]
    public class LabUnits
    {
        /// <summary>
        /// The factor of each member to the kind's base unit (s, V, A, Hz, Ohm, degree, °C, cm²,
        /// V/s, A/s), by member.
        /// </summary>
        private static readonly Dictionary<Type, double[]> _factors = new Dictionary<Type, double[]>
        {
            { typeof(TimeUnits), new double[] { 1e-6, 1e-3, 1 } },
            { typeof(VoltageUnits), new double[] { 1e-3, 1 } },
            { typeof(CurrentUnits), new double[] { 1e-9, 1e-6, 1e-3, 1 } },
            { typeof(FrequencyUnits), new double[] { 1e-6, 1, 1e3 } },
            { typeof(ResistanceUnits), new double[] { 1, 1e3 } },
            { typeof(AngleUnits), new double[] { 1 } },
            { typeof(TemperatureUnits), new double[] { 1 } },
            { typeof(AreaUnits), new double[] { 1 } },
            { typeof(VRateUnits), new double[] { 1e-6, 1e-3 } },
            { typeof(ARateUnits), new double[] { 1e-3 } },
        };

        /// <summary>
        /// The observable type of each unit kind that has one.
        /// </summary>
        private static readonly Dictionary<Type, ObservableType> _types = new Dictionary<Type, ObservableType>
        {
            { typeof(TimeUnits), ObservableType.Time },
            { typeof(VoltageUnits), ObservableType.Voltage },
            { typeof(CurrentUnits), ObservableType.Current },
            { typeof(FrequencyUnits), ObservableType.Frequency },
            { typeof(ResistanceUnits), ObservableType.Resistance },
            { typeof(AngleUnits), ObservableType.Phase },
            { typeof(TemperatureUnits), ObservableType.Temperature },
        };

        private static readonly LabUnits _none = new LabUnits(null, 0);

        private readonly Type _kind;
        private readonly int _member;

        protected LabUnits(Type kind, int member)
        {
            _kind = kind;
            _member = member;
        }

        /// <summary>
        /// No unit: values in it are taken as they are by every conversion.
        /// </summary>
        public static LabUnits None
        {
            get { return _none; }
        }

        /// <summary>
        /// Converts a value given in one unit into another of the same kind; when either unit has
        /// no kind the value is returned as it is.
        /// </summary>
        public static double Convert(double value, LabUnits from, LabUnits to)
        {
            if (from == null || to == null || from._kind == null || to._kind == null)
                return value;
            if (from._kind != to._kind)
                throw new InvalidCastException("Cannot convert " + from + " to " + to);
            return value * _factors[from._kind][from._member] / _factors[to._kind][to._member];
        }

        /// <summary>
        /// The observable type that values in this unit have; a plain number (GenericUInt32) for
        /// units of no such kind.
        /// </summary>
        internal ObservableType ObservableType
        {
            get
            {
                ObservableType type;
                return _kind != null && _types.TryGetValue(_kind, out type) ? type : ObservableType.GenericUInt32;
            }
        }

        /// <summary>
        /// The unit of the same kind with this name ("msec" for a time unit).
        /// </summary>
        internal LabUnits Named(string name)
        {
            return new LabUnits(_kind, (int)Enum.Parse(_kind, name));
        }

        private static T Member<T>(LabUnits u)
        {
            if (u == null || u._kind != typeof(T))
                throw new InvalidCastException("The unit " + u + " is not a " + typeof(T).Name);
            return (T)Enum.ToObject(typeof(T), u._member);
        }

        public static implicit operator LabUnits(TimeUnits u) { return new LabUnits(typeof(TimeUnits), (int)u); }
        public static implicit operator LabUnits(VoltageUnits u) { return new LabUnits(typeof(VoltageUnits), (int)u); }
        public static implicit operator LabUnits(CurrentUnits u) { return new LabUnits(typeof(CurrentUnits), (int)u); }
        public static implicit operator LabUnits(FrequencyUnits u) { return new LabUnits(typeof(FrequencyUnits), (int)u); }
        public static implicit operator LabUnits(ResistanceUnits u) { return new LabUnits(typeof(ResistanceUnits), (int)u); }
        public static implicit operator LabUnits(AngleUnits u) { return new LabUnits(typeof(AngleUnits), (int)u); }
        public static implicit operator LabUnits(TemperatureUnits u) { return new LabUnits(typeof(TemperatureUnits), (int)u); }
        public static implicit operator LabUnits(AreaUnits u) { return new LabUnits(typeof(AreaUnits), (int)u); }
        public static implicit operator LabUnits(VRateUnits u) { return new LabUnits(typeof(VRateUnits), (int)u); }
        public static implicit operator LabUnits(ARateUnits u) { return new LabUnits(typeof(ARateUnits), (int)u); }

        public static explicit operator TimeUnits(LabUnits u) { return Member<TimeUnits>(u); }
        public static implicit operator VoltageUnits(LabUnits u) { return Member<VoltageUnits>(u); }
        public static implicit operator CurrentUnits(LabUnits u) { return Member<CurrentUnits>(u); }
        public static explicit operator FrequencyUnits(LabUnits u) { return Member<FrequencyUnits>(u); }
        public static explicit operator ResistanceUnits(LabUnits u) { return Member<ResistanceUnits>(u); }
        public static explicit operator AngleUnits(LabUnits u) { return Member<AngleUnits>(u); }
        public static explicit operator TemperatureUnits(LabUnits u) { return Member<TemperatureUnits>(u); }

        public override bool Equals(object obj)
        {
            LabUnits other = obj as LabUnits;
            return other != null && other.GetType() == GetType() && other._kind == _kind && other._member == _member;
        }

        public override int GetHashCode()
        {
            return (_kind == null ? 0 : _kind.GetHashCode()) ^ _member;
        }

        /// <summary>
        /// The unit's symbol as the enum spells it ("usec", "mV"); empty for None.
        /// </summary>
        public override string ToString()
        {
            return _kind == null ? string.Empty : Enum.GetName(_kind, _member);
        }
    }

    /// <summary>
    /// Counts and state words: numbers without a physical unit.
    /// </summary>
    [Serializable]
    public class NumericalUnits : LabUnits
    {
        private static readonly NumericalUnits _n = new NumericalUnits();

        private NumericalUnits() : base(null, 0)
        {
        }

        public static NumericalUnits N
        {
            get { return _n; }
        }

        public override string ToString()
        {
            return "N";
        }
    }
}
