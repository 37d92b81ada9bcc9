/*
 * Three string range converters built on fixed label lists. Two of them expose their list through
 * getTables. The sample rate converter also converts between time observables and text such as
 * "512 usec", choosing the unit by the size of the value.
 */
using System;
using System.ComponentModel;
using NORRELIXInstrumentPool;

namespace DorviDor
{
    public class CurrentRangeConverter : StringRangeConverter
    {
        /// <summary>
        /// getTables returns this same array, not a copy, so a caller that writes into it changes
        /// the labels seen by every later caller and by later AddValues calls.
        /// </summary>
        static string[] _tables = { "1A", "100mA", "10mA", "1mA", "100µA", "10µA", "1µA", "100nA", "10nA", "1nA"};

        public static string[] getTables()
        {
            return _tables;
        }

        private CurrentRangeConverter()
        {
            AddValues(_tables);
        }
    }

    public class FilterTypeConverter : StringRangeConverter
    {
        static string[] _tables = { "None", "10 Hz Low-pass"};

        public static string[] getTables()
        {
            return _tables;
        }

        private FilterTypeConverter()
        {
           AddValues(_tables);
        }
    }

    public class SampleRateRangeConverter : StringRangeConverter
    {
        /// <summary>
        /// Unlike the other two lists, this one belongs to each instance and has no getTables
        /// accessor. Its entries are written with "µsec", while ConvertTo produces plain "usec".
        /// </summary>
        string[] _tables = {"1024 µsec",  "512 µsec", "256 µsec", "128 µsec", "64 µsec", "32 µsec", "16 µsec", "8 µsec", "4 µsec" };

        private SampleRateRangeConverter()
        {
            AddValues(_tables);
        }

        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destType)
        {
            if (destType == typeof(string) && value is LabObservable)
            {
                try
                {
                    LabObservable items = (LabObservable)value;

                    // Reads the observable in microseconds and truncates the result to int. Any
                    // failure here or below is rethrown as a plain Exception that doesn't carry
                    // the original.
                    int nValue = (int)items.getValue((LabUnits)TimeUnits.usec);

                    string sType = string.Empty;

                    // Picks the unit by size and uses integer division: 1024 stays "1024 usec",
                    // 2500 becomes "2 msec", and 2500000 becomes "2 sec".
                    if (nValue <= 1024)
                    {
                        nValue /= 1;
                        sType = "usec";
                    }
                    else if (nValue <= 500000)
                    {
                        nValue /= 1000;
                        sType = "msec";
                    }
                    else
                    {
                        nValue /= 1000000;
                        sType = "sec";
                    }


                    return nValue.ToString() + " " + sType;

                }
                catch (Exception)
                {
                    throw new Exception("Cant convert to value!");
                }
            }
            return base.ConvertTo(context, culture, value, destType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo info, object value)
        {
            if (value is string)
            {
                try
                {
                    string sTime = (string)value;
                    string sType = string.Empty;
                    string sValue = string.Empty;

                    // Expects "number unit" separated by a single space. A missing unit makes
                    // values[1] throw, and the empty catch turns that into the ArgumentException
                    // below.
                    string[] values = sTime.Split(new Char[] { ' ' });
                    sValue = values[0];
                    sType = values[1];

                    // The number must be an integer that fits Int16 (at most 32767). "sec" and
                    // "msec" select their own units, and any other unit text, including "usec" and
                    // "µsec", is taken as microseconds.
                    Int16 nValue = System.Convert.ToInt16(sValue);

                    LabUnits mType = TimeUnits.msec;
                    if (sType.CompareTo("sec") == 0 )
                    {
                        mType = TimeUnits.sec;
                    }
                    else if (sType.CompareTo("msec") == 0)
                    {
                        mType = TimeUnits.msec;
                    }
                    else
                    {
                        mType = TimeUnits.usec;
                    }

                    TimeObservable obnewType = new TimeObservable( (double)nValue, (TimeUnits)mType);

                    return obnewType;

                }
                catch
                {
                }
                throw new ArgumentException("Can not convert '" + (string)value + "' to type SerialSettings");
            }   
            return base.ConvertFrom(context, info, value);
        }
     }


}
