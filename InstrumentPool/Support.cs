using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;

namespace NORRELIXInstrumentPool
{
    /// <summary>
    /// The base of the settings objects shown in property grids and saved with their owner.
    /// </summary>
    [Serializable]
    public abstract class CSettings : ISerializable
    {
        protected CSettings()
        {
        }

        protected CSettings(SerializationInfo info, StreamingContext context)
        {
        }

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
        }

        /// <summary>
        /// Sends the settings to the instrument; these base settings have none to send.
        /// </summary>
        public virtual bool UpdateInstrument(LabInstrument instrument)
        {
            return true;
        }
    }

    /// <summary>
    /// A drop-down converter for a property stored as the position in a list of texts: it shows
    /// _values[position] and turns a text back into its position (an int, or the enum member with
    /// that value when the property is an enum). The texts are its standard values.
    /// </summary>
    public class StringRangeConverter : TypeConverter
    {
        protected List<string> _values = new List<string>();

        protected StringRangeConverter()
        {
        }

        protected void AddValues(string[] values)
        {
            _values.AddRange(values);
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string text = value as string;
            int index;
            if (text != null && ((index = _values.IndexOf(text)) >= 0 || int.TryParse(text, out index)))
            {
                Type type = context == null || context.PropertyDescriptor == null ? null : context.PropertyDescriptor.PropertyType;
                return type != null && type.IsEnum ? Enum.ToObject(type, index) : (object)index;
            }
            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && (value is int || value is Enum))
            {
                int index = Convert.ToInt32(value);
                if (index >= 0 && index < _values.Count)
                    return _values[index];
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            return true;
        }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            List<object> values = new List<object>();
            foreach (string text in _values)
                values.Add(ConvertFrom(context, CultureInfo.CurrentCulture, text));
            return new StandardValuesCollection(values);
        }
    }

    /// <summary>
    /// Lets a property grid edit an observable as the text it shows: "<number> <unit>", the unit
    /// one of its kind ("100 mV", "2 sec"), or the number alone in the unit it has. The new value
    /// is a copy of the property's present one with that number and unit.
    /// </summary>
    public class LabObservableConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string[] words = value is string ? ((string)value).Split((char[])null, StringSplitOptions.RemoveEmptyEntries) : new string[0];
            LabObservable present = context == null || context.Instance == null || context.PropertyDescriptor == null ? null
                : context.PropertyDescriptor.GetValue(context.Instance) as LabObservable;
            if (present == null || words.Length < 1 || words.Length > 2)
                return base.ConvertFrom(context, culture, value);
            LabObservable result = (LabObservable)present.Clone();
            result.Value = double.Parse(words[0], culture);
            if (words.Length == 2)
                result.Unit = present.Unit.Named(words[1]);
            return result;
        }
    }

    /// <summary>
    /// The range a setting's value must lie in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class RangeValidationAttribute : Attribute
    {
        public RangeValidationAttribute(int min, int max)
        {
            Min = min;
            Max = max;
        }

        public int Min { get; private set; }
        public int Max { get; private set; }
    }

    /// <summary>
    /// Shows or hides, and locks or unlocks, a property of one object in property grids. The
    /// change goes into a type-description provider added for that object alone, so other
    /// objects of its class keep their attributes. An unknown property name changes nothing.
    /// </summary>
    public static class AttributeHelper
    {
        private static readonly ConditionalWeakTable<object, OverrideProvider> _providers = new ConditionalWeakTable<object, OverrideProvider>();

        public static void SetBrowsable(object component, string propertyName, bool browsable)
        {
            Override(component, propertyName, browsable ? BrowsableAttribute.Yes : BrowsableAttribute.No);
        }

        public static void SetReadOnly(object component, string propertyName, bool readOnly)
        {
            Override(component, propertyName, readOnly ? ReadOnlyAttribute.Yes : ReadOnlyAttribute.No);
        }

        private static void Override(object component, string propertyName, Attribute attribute)
        {
            if (component == null || propertyName == null)
                return;
            OverrideProvider provider;
            lock (_providers)
            {
                if (!_providers.TryGetValue(component, out provider))
                {
                    provider = new OverrideProvider(TypeDescriptor.GetProvider(component));
                    _providers.Add(component, provider);
                    TypeDescriptor.AddProvider(provider, component);
                }
            }
            provider.Set(propertyName, attribute);
            TypeDescriptor.Refresh(component);
        }

        private class OverrideProvider : TypeDescriptionProvider
        {
            private readonly Dictionary<string, Dictionary<Type, Attribute>> _overrides = new Dictionary<string, Dictionary<Type, Attribute>>();

            public OverrideProvider(TypeDescriptionProvider parent) : base(parent)
            {
            }

            public void Set(string propertyName, Attribute attribute)
            {
                lock (_overrides)
                {
                    if (!_overrides.ContainsKey(propertyName))
                        _overrides.Add(propertyName, new Dictionary<Type, Attribute>());
                    _overrides[propertyName][attribute.GetType()] = attribute;
                }
            }

            public Attribute[] For(string propertyName)
            {
                lock (_overrides)
                {
                    Dictionary<Type, Attribute> attributes;
                    return _overrides.TryGetValue(propertyName, out attributes) ? new List<Attribute>(attributes.Values).ToArray() : new Attribute[0];
                }
            }

            public override ICustomTypeDescriptor GetTypeDescriptor(Type objectType, object instance)
            {
                return new OverrideDescriptor(base.GetTypeDescriptor(objectType, instance), this);
            }
        }

        private class OverrideDescriptor : CustomTypeDescriptor
        {
            private readonly OverrideProvider _provider;

            public OverrideDescriptor(ICustomTypeDescriptor parent, OverrideProvider provider) : base(parent)
            {
                _provider = provider;
            }

            public override PropertyDescriptorCollection GetProperties()
            {
                return GetProperties(null);
            }

            /// <summary>
            /// The properties with their overrides, filtered by the given attributes as
            /// TypeDescriptor filters them.
            /// </summary>
            public override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
            {
                List<PropertyDescriptor> result = new List<PropertyDescriptor>();
                foreach (PropertyDescriptor pd in base.GetProperties())
                {
                    Attribute[] overrides = _provider.For(pd.Name);
                    PropertyDescriptor property = overrides.Length == 0 ? pd : TypeDescriptor.CreateProperty(pd.ComponentType, pd, overrides);
                    bool matches = true;
                    foreach (Attribute filter in attributes ?? new Attribute[0])
                    {
                        Attribute own = property.Attributes[filter.GetType()];
                        matches &= own == null ? filter.IsDefaultAttribute() : filter.Match(own);
                    }
                    if (matches)
                        result.Add(property);
                }
                return new PropertyDescriptorCollection(result.ToArray());
            }
        }
    }

    /// <summary>
    /// Writes a run's data to a text file. Lines are gathered in a buffer (LockBuffer,
    /// AppendBuffer, UnLockBuffer) and written out by Write() or when the logger closes; Write(text)
    /// and WriteAppend(text) write at once. Nothing is written while bLogging is false.
    /// </summary>
    public class CLogger
    {
        private readonly object _bufferLock = new object();
        private readonly StringBuilder _buffer = new StringBuilder();
        private StreamWriter _writer;
        private DateTime _lastWrite = DateTime.Now;
        private DateTime _lastAppend = DateTime.Now;

        public CLogger()
        {
            bLogging = true;
            LogDir = ".";
            Delimiter = DelType.Tab;
            LogPrecision = 6;
            FormatType = eFormatType.Fixed;
            TickInterval = 1000;
        }

        public bool bLogging { get; set; }
        public string FileName { get; set; }
        public string LogDir { get; set; }
        public DelType Delimiter { get; set; }
        public int LogPrecision { get; set; }
        public eFormatType FormatType { get; set; }

        /// <summary>
        /// With the tick counter on, the buffer is written out every TickInterval ms while data
        /// comes, not only at the end.
        /// </summary>
        public bool EnabledTickCounter { get; set; }
        public int TickInterval { get; set; }

        /// <summary>
        /// True once TickInterval ms have passed since the buffer was last written.
        /// </summary>
        public bool Elapsed
        {
            get { return (DateTime.Now - _lastWrite).TotalMilliseconds >= TickInterval; }
        }

        public bool bOpen
        {
            get { return _writer != null; }
        }

        /// <summary>
        /// Opens FileName to add to it; false when logging is off or the file cannot be opened.
        /// </summary>
        public bool Open()
        {
            return OpenFile(true);
        }

        /// <summary>
        /// Opens FileName empty.
        /// </summary>
        public void OpenNew()
        {
            OpenFile(false);
        }

        private bool OpenFile(bool append)
        {
            if (!bLogging)
                return false;
            Close();
            try
            {
                _writer = new StreamWriter(FileName, append);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                return false;
            }
        }

        public void Close()
        {
            StreamWriter writer = _writer;
            _writer = null;
            if (writer != null)
                writer.Dispose();
        }

        public void Write(string text)
        {
            if (!bLogging)
                return;
            if (_writer != null)
            {
                _writer.Write(text);
                _writer.Flush();
            }
            else
                File.AppendAllText(FileName, text);
        }

        public void WriteAppend(string text)
        {
            if (bLogging)
                File.AppendAllText(FileName, text);
        }

        /// <summary>
        /// Writes out the buffer.
        /// </summary>
        public bool Write()
        {
            string text;
            lock (_bufferLock)
            {
                text = _buffer.ToString();
                _buffer.Clear();
            }
            _lastWrite = DateTime.Now;
            if (text.Length > 0)
                Write(text);
            return bLogging;
        }

        /// <summary>
        /// The end of an asynchronous Write().
        /// </summary>
        public void RecordTimeStamp(IAsyncResult result)
        {
            _lastWrite = DateTime.Now;
        }

        public void LockBuffer()
        {
            Monitor.Enter(_bufferLock);
        }

        public void UnLockBuffer()
        {
            Monitor.Exit(_bufferLock);
        }

        public void AppendBuffer(string text)
        {
            lock (_bufferLock)
            {
                _buffer.Append(text);
                _lastAppend = DateTime.Now;
            }
        }

        /// <summary>
        /// Writes out the buffer, to the open file or added to FileName.
        /// </summary>
        public void FlushData()
        {
            Write();
        }

        /// <summary>
        /// Lines are formatted into the buffer asynchronously: this waits until none has come for
        /// half a second (at most 10 s), then writes the buffer out and closes the file.
        /// </summary>
        public void WaitClose()
        {
            DateTime end = DateTime.Now.AddSeconds(10);
            while ((DateTime.Now - _lastAppend).TotalMilliseconds < 500 && DateTime.Now < end)
                Thread.Sleep(50);
            Write();
            Close();
        }
    }

    /// <summary>
    /// Calibrates an instrument step by step, in a session.
    /// </summary>
    public abstract class LabCalibrationTool
    {
        protected LabInstrument _instrument;

        public LabInstrument Instrument
        {
            set { _instrument = value; }
        }

        public abstract bool StartCalibration();
        public abstract bool StopCalibration();
        public abstract void SetParameters(object param);
        public abstract bool RunStep(int i);
        public abstract int GetTotalCalibrationStepsCount();
        public abstract int GetCalibrationStepsCount();
        public abstract bool OpenCalSession();
        public abstract bool CloseCalSession();
    }

    /// <summary>
    /// The potential of a simulated normal-pulse program: E1 until the settle time T1 is over,
    /// then in each period of T2 + T3 the k-th pulse at E1 + (k+1)·E2 for the first T3, back at
    /// E1 for the rest, until Duration; plus a random noise of NoiseAmplitude·0.01 % of E2.
    /// </summary>
    public class NormalPulseGenerator
    {
        private readonly Random _random = new Random();

        public TimeObservable Duration { get; set; }
        public VoltageObservable E1 { get; set; }
        public VoltageObservable E2 { get; set; }
        public TimeObservable T1 { get; set; }
        public TimeObservable T2 { get; set; }
        public TimeObservable T3 { get; set; }
        public double SamplingRate { get; set; }
        public double NoiseAmplitude { get; set; }

        /// <summary>
        /// The potential in volts at the given time.
        /// </summary>
        public double getValue(double time, LabUnits units)
        {
            double t = LabUnits.Convert(time, units, TimeUnits.usec);
            double settle = T1.getValue(TimeUnits.usec);
            double pulse = T3.getValue(TimeUnits.usec);
            double period = T2.getValue(TimeUnits.usec) + pulse;
            double e1 = E1.getValue(VoltageUnits.V);
            double e2 = E2.getValue(VoltageUnits.V);
            double value = e1;
            if (t >= settle && t < Duration.getValue(TimeUnits.usec) && period > 0)
            {
                int k = (int)((t - settle) / period);
                if (t - settle - k * period < pulse)
                    value = e1 + (k + 1) * e2;
            }
            return value + (_random.NextDouble() * 2 - 1) * NoiseAmplitude * 1e-4 * Math.Abs(e2);
        }
    }
}
