using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.Serialization;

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
}
