/*
 * Holds the positive-feedback fraction for an EC instrument, along with display strings derived
 * from it. Setting PositiveFeedback stores the value and sends it to the parent's instrument. When
 * the parent has a current range, it also rewrites the read-only I/V resistor and Ru strings from
 * the IVResistorTable entry at that range index. The nested converter makes these settings expand
 * in a property grid with a blank summary row. Only the fraction and the two strings are
 * serialized; the parent link is not, so a deserialized instance has no parent and its setter only
 * stores the value.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using NORRELIXInstrumentPool;
using System.ComponentModel;

namespace DorviDor
{
    [Serializable]
    [TypeConverter(typeof(PositiveFeedbackSettings.PositiveFeedbackConverter))]
    public class PositiveFeedbackSettings : CSettings
    {
        /// <summary>
        /// Step size of the feedback setting; the Ru shown is computed from PositiveFeedback
        /// rounded to a whole number of these steps.
        /// </summary>
        const double RU_Resolution = 0.0007326;
        /// <summary>
        /// Converting to its own type returns the same object, and converting to string gives an
        /// empty string, so the grid row shows no text beside its expand control.
        /// </summary>
        private class PositiveFeedbackConverter : ExpandableObjectConverter
        {
            public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
            {
                if (destinationType == typeof(PositiveFeedbackSettings))
                    return true;
                return base.CanConvertTo(context, destinationType);
            }
            public override Object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, Object value, Type destinationType)
            {
                if (destinationType == typeof(String) && value is PositiveFeedbackSettings)
                {
                    return string.Empty;
                }
                if (destinationType == typeof(PositiveFeedbackSettings) && value is PositiveFeedbackSettings)
                {
                    return value;
                }
                return base.ConvertTo(context, culture, value, destinationType);
            }
        }
        /// <summary>
        /// Ten resistor entries addressed by range index, smallest first, so valid indexes run from
        /// 0 to 9.
        /// </summary>
        public class IVResistorTable
        {
            public struct info
            {
                public string name;
                public double value;
                /// <summary>
                /// The value arrives as a float and is widened to double.
                /// </summary>
                public info(string _name, float _value)
                {
                    name = _name;
                    value = _value;
                }
            }

            private static info[] _tables ={
												  new info("1 Ohm",1),
												  new info("10 Ohm",10),
												  new info("100 Ohm",100),
												  new info("1 kOhm",1e3f),
												  new info("10 kOhm",10e3f),
												  new info("100 kOhm",100e3f),
												  new info("1 MOhm",1e6f),
                                                  new info("10 MOhm",10e6f),
                                                  new info("100M",100e6f),
                                                  new info("1G",1e9f)
                                              };
            /// <summary>
            /// Returns the shared static array itself, so a change to an element is seen by every
            /// caller.
            /// </summary>
            public static info[] getTables()
            {
                return _tables;
            }
        };

        /// <summary>
        /// The setter does not check the 0 to 3 range itself.
        /// </summary>
        private float _positiveFeedback;  //0-3
        private ECInstrumentSettings _parent = null;
        private string _strIVResistor;
        private string _strRU;

        public PositiveFeedbackSettings()
        {


        }
        /// <summary>
        /// With a parent, setting PositiveFeedback also updates the instrument and the display
        /// strings; the parameterless constructor leaves both off.
        /// </summary>
        public PositiveFeedbackSettings(ECInstrumentSettings parent)
        {
            _parent = parent;

        }

        protected PositiveFeedbackSettings(SerializationInfo info,
                                StreamingContext context)
        {
            _positiveFeedback = (float)info.GetValue("positiveFeedback", typeof(float));
            _strIVResistor = (String)info.GetValue("strIVResistor", typeof(string));
            _strRU = (String)info.GetValue("strRU", typeof(string));
        }

        public override void GetObjectData(SerializationInfo info,
                            StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("positiveFeedback", _positiveFeedback);
            info.AddValue("strIVResistor", _strIVResistor);
            info.AddValue("strRU", _strRU);
            
        }

        /// <summary>
        /// Returns false only if reading the parent's Instrument throws; with no parent it returns
        /// true.
        /// </summary>
        public bool UpdateInstrument()
        {
            bool ret = true;
            try
            {
                if (_parent != null)
                {
                    ECInstrument ins = _parent.Instrument;
                }
            }
            catch (Exception)
            {
                ret = false;
            }

            return ret;

        }

        [Description("Positive Feedback fraction of full scale (0-3)")]
        [Browsable(true)]
        [RefreshProperties(RefreshProperties.All)]
        [DisplayName("Feedback")]
        [RangeValidation( 0, 3)]
        public float PositiveFeedback
        {
            get { return _positiveFeedback; }
            set
            {
                _positiveFeedback = value;
                // Pushes the new fraction to the hardware before the strings are refreshed; this
                // is skipped when there is no parent or no instrument.
                if(_parent!=null && _parent.Instrument !=null)
                    _parent.Instrument.SetPFBack(_positiveFeedback);
                // A negative range index leaves both strings unchanged. The index must be below
                // 10, or the table lookup throws IndexOutOfRangeException.
                if (_parent != null && _parent.currentRangeIndex >= 0)
                {
                    this.STRIVResistor = IVResistorTable.getTables()[_parent.currentRangeIndex].name;
                    // Another case: 10 Ohm (index 1) at 1.0 gives 1365 steps, which is 0.999999 as
                    // a fraction, and Ru shows "10.00".
                    double pf = (int)(this.PositiveFeedback / RU_Resolution + 0.5);// divide by resolution, add 0.5 to round off.
                    pf = pf * RU_Resolution*IVResistorTable.getTables()[_parent.currentRangeIndex].value;
                    // Ru is the I/V resistor times the feedback fraction rounded to whole steps, for
                    // example 1 kOhm (index 3) at 0.5 gives "500.37" (683 steps).
                    this.STRRU = pf.ToString("F");
                }


            }
        }

        /// <summary>
        /// Read-only in the grid and set by the PositiveFeedback setter; RefreshProperties.All
        /// makes the grid re-read it after a change.
        /// </summary>
        [Description("I/V Resistor")]
        [RefreshProperties(RefreshProperties.All)]
        [ReadOnly(true)]
        [DisplayName("I/V Resistor")]
        [Browsable(true)]
        public string STRIVResistor
        {
            get { return _strIVResistor; }
            set
            {
                _strIVResistor = value;
            }
        }

        /// <summary>
        /// Holds Ru formatted with two decimals by the PositiveFeedback setter.
        /// </summary>
        [RefreshProperties(RefreshProperties.All)]
        [ReadOnly(true)]
        [Description("Ru(Ohms")]
        [DisplayName("Ru (ohms)")]
        [Browsable(true)]
        public string STRRU
        {
            get { return _strRU; }
            set
            {
                _strRU = value;
            }
        }


        /// <summary>
        /// Returns a fixed placeholder rather than any of the stored values.
        /// </summary>
        public override string ToString()
        {

            return "(...)";
        }
    }
}
