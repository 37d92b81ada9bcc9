/*
 * Holds the SR780 front-panel settings shown in a property grid and forwards each change to a
 * connected instrument. Every setter clamps or defaults its value, stores it, and then calls the
 * matching SR780Instrument method, but only when _instrument is non-null. So a settings object
 * built from an action, or restored by deserialization, edits values locally until SetInstrument
 * attaches an instrument. UpdateInstrument replays all fifteen stored values through another
 * instrument's own settings object and calls QueryEventStatus after each one. Those fifteen values
 * round-trip through ISerializable under fixed string keys; BLocal, the action and the instrument
 * link are not serialized.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.Serialization;

using ECUtilLib;
using NORRELIXInstrumentPool;

namespace SRS780Instrument
{
    [Serializable]
    [TypeConverter(typeof(SR780settingsConverter))]
    public class SR780InstrumentSettings : CSettings
    {
        // All the informations of SR780 front panel.
        private bool _bLocal;
        /// <summary>
        /// Set by the SR780Action constructor or through Experiment; none of the setters uses it
        /// when forwarding values.
        /// </summary>
        private SR780Action _action;
        /// <summary>
        /// Target of every setter's forwarding call; while it is null, setters only store the
        /// value. It is not serialized, so it is null after deserialization.
        /// </summary>
        private SR780Instrument _instrument;
        /// <summary>
        /// Hidden from the property grid and not serialized; nothing in this class reads it.
        /// </summary>
        [Browsable(false)]
        public bool BLocal
        {
            get
            {
                return _bLocal;
            }

            set
            {
                _bLocal = value;
            }
        }
        [Browsable(false)]
        public SR780Action Experiment
        {
            get
            {
                return _action;
            }
            set
            {
                _action = value;
            }
        }
        /// <summary>
        /// Exposes the same field that SetInstrument writes, kept out of the property grid.
        /// </summary>
        [Browsable(false)]
        public SR780Instrument Instrument
        {
            get
            {
                return _instrument;
            }

            set
            {
                _instrument = value;
            }
        }

        /// <summary>
        /// Default is 0.020 V, inside the 0 to 5 V range that SourceAmplitude enforces.
        /// </summary>
        private float _sourceAmplitude = (float)0.020;
        /// <summary>
        /// Leaves _instrument null, so property changes are kept locally until SetInstrument is
        /// called.
        /// </summary>
        [ReadOnly(false), RefreshProperties(RefreshProperties.All)]
        public SR780InstrumentSettings(SR780Action action)
        {
            _action = action;
        }
        /// <summary>
        /// Attaches or replaces the instrument that later setter calls forward to; passing null
        /// stops forwarding. Values already stored are not pushed by this call, so use
        /// UpdateInstrument or set each property again for that.
        /// </summary>
        public void SetInstrument(SR780Instrument instrument)
        {
            this._instrument = instrument;
        }
        /// <summary>
        /// Starts linked to the instrument, so every later property set is forwarded at once;
        /// _action stays null.
        /// </summary>
        public SR780InstrumentSettings(SR780Instrument instrument)
        {
            _instrument = instrument;
        }
        #region seriazation

        /// <summary>
        /// Writes the fifteen front-panel values under string keys that the protected constructor
        /// below reads back. A key renamed or added in one place must change in the other as well,
        /// or GetValue throws SerializationException for the missing key.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("sourceAmplitude", _sourceAmplitude);
            info.AddValue("frequencyStart", _frequencyStart);
            info.AddValue("frequencyStop", _frequencyStop);
            info.AddValue("repeatMode", _repeatMode);
            info.AddValue("pointNumber", _pointNumber);
            info.AddValue("freqType", _freqType);
            info.AddValue("ch1Coupling", _ch1Coupling);
            info.AddValue("ch2Coupling", _ch2Coupling);
            info.AddValue("ch1Range", _ch1Range);
            info.AddValue("ch2Range", _ch2Range);
            info.AddValue("AAFilter1", _AAFilter1);
            info.AddValue("AAFilter2", _AAFilter2);
            info.AddValue("userConstant", _userConstant);
            info.AddValue("groundingCh1", _groundingCh1);
            info.AddValue("groundingCh2", _groundingCh2);
        }
        /// <summary>
        /// Field initializers run first, then each stored value overwrites its default. Values go
        /// straight into the fields, so no clamping happens, nothing is sent to hardware, and
        /// _instrument stays null.
        /// </summary>
        protected SR780InstrumentSettings(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
            _sourceAmplitude = (float)info.GetValue("sourceAmplitude", typeof(float));
            _frequencyStart = (float)info.GetValue("frequencyStart", typeof(float));
            _frequencyStop = (float)info.GetValue("frequencyStop", typeof(float));
            _repeatMode = (SR780Instrument.RepeatMode)info.GetValue("repeatMode", typeof(SR780Instrument.RepeatMode));
            _pointNumber = (int)info.GetValue("pointNumber", typeof(int));
            _freqType = (SR780Instrument.FrequencyType)info.GetValue("freqType", typeof(SR780Instrument.FrequencyType));
            _ch1Coupling = (SR780Instrument.ChannelCoupling)info.GetValue("ch1Coupling", typeof(SR780Instrument.ChannelCoupling));
            _ch2Coupling = (SR780Instrument.ChannelCoupling)info.GetValue("ch2Coupling", typeof(SR780Instrument.ChannelCoupling));
            _ch1Range = (float)info.GetValue("ch1Range", typeof(float));
            _ch2Range = (float)info.GetValue("ch2Range", typeof(float));
            _AAFilter1 = (SR780Instrument.ONOFF)info.GetValue("AAFilter1", typeof(SR780Instrument.ONOFF));
            _AAFilter2 = (SR780Instrument.ONOFF)info.GetValue("AAFilter2", typeof(SR780Instrument.ONOFF));
            _userConstant = (int)info.GetValue("userConstant", typeof(int));
            _groundingCh1 = (SR780Instrument.GroundingMode)info.GetValue("groundingCh1", typeof(SR780Instrument.GroundingMode));
            _groundingCh2 = (SR780Instrument.GroundingMode)info.GetValue("groundingCh2", typeof(SR780Instrument.GroundingMode));
        }
        #endregion
        /// <summary>
        /// Lets the property grid expand the settings into their individual properties, while the
        /// collapsed row shows an empty string instead of ToString's text.
        /// </summary>
        private class SR780settingsConverter : ExpandableObjectConverter
        {
            public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
            {
                // Reports that conversion to the settings type itself is possible; any other
                // target falls back to the base behaviour.
                if (destinationType == typeof(SR780InstrumentSettings))
                {
                    return true;
                }
                return base.CanConvertTo(context, destinationType);
            }
            public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture,
                object value, Type destinationType)
            {
                // Only a string request for an SR780InstrumentSettings value gets the empty
                // string; everything else is handled by ExpandableObjectConverter.
                if (destinationType == typeof(string))
                {
                    if (value is SR780InstrumentSettings)
                    {
                        return string.Empty;
                    }
                }
                return base.ConvertTo(context, culture, value, destinationType);
            }
        }
        public void Init()
        {
        }
        [RefreshProperties(RefreshProperties.All), Description("Select source amplitude 0.0000-5.0000 V")]
        [Category("SR780 Settings"), DisplayName("Source Amplitude (V)")]
        public float SourceAmplitude
        {
            get
            {
                return _sourceAmplitude;
            }
            // Clamps to 0..5 V before storing, so 7.5 becomes 5.0 and -0.2 becomes 0. The clamped
            // value is the one sent to the instrument.
            set
            {
                if (value < 0)
                    value = 0;
                if (value > 5)
                    value = (float)5.0;
                _sourceAmplitude = value;
                if (_instrument != null)
                    _instrument.SetSourceAmplitude(_sourceAmplitude);
            }
        }
        private float _frequencyStart = 100;
        [Category("SR780 Settings"), DisplayName("Frequency Start (Hz)")]
        [RefreshProperties(RefreshProperties.All),
        Description("Frequency Start (0.001-102400.0 Hz)")]
        public float FrequencyStart
        {
            get
            {
                return _frequencyStart;
            }
            // Clamps to 0.001..102400 Hz, so 0.0005 becomes 0.001 and 200000 becomes 102400. The
            // value is not compared with FrequencyStop, so start and stop are limited
            // independently.
            set
            {
                if (value < 0.001)
                    value = (float)0.001;
                if (value > 102400)
                    value = 102400;
                _frequencyStart = value;
                if (_instrument != null)
                    _instrument.SetStartFrequency(_frequencyStart);
            }
        }

        private float _frequencyStop = 10000;
        [Category("SR780 Settings")]
        [DisplayName("Frequency Stop (Hz)")]
        [RefreshProperties(RefreshProperties.All),
        Description("Frequency Stop (0.001-102400.0 Hz)")]
        public float FrequencyStop
        {
            get
            {
                return _frequencyStop;
            }
            // Applies the same 0.001..102400 Hz limits as FrequencyStart, without reference to the
            // start value, and forwards the result through SetStopFrequencyStop.
            set
            {
                if (value < 0.001)
                    value = (float)0.001;
                if (value > 102400)
                    value = 102400;
                _frequencyStop = value;
                if (_instrument != null)
                    _instrument.SetStopFrequencyStop(_frequencyStop);
            }
        }

        private SR780Instrument.RepeatMode _repeatMode;
        [Category("SR780 Settings")]
        [RefreshProperties(RefreshProperties.All),
        DisplayName("Repeat Mode"), Description("Repeat Mode")]
        public SR780Instrument.RepeatMode RepeatMode1
        {
            get
            {
                return _repeatMode;
            }
            // Any enum value is accepted unchecked and forwarded as given.
            set
            {
                _repeatMode = value;

                if (_instrument != null)
                    _instrument.SetRepeatMode(value);
            }
        }

        private int _pointNumber = 50;
        [Category("SR780 Settings"),
        RefreshProperties(RefreshProperties.All),
        Description("Number of Points (10-2047)"),
        DisplayName("Number of Points")]
        public int PointNumber
        {
            get
            {
                return _pointNumber;
            }
            // Clamps to 10..2047 points, so 5 becomes 10 and 3000 becomes 2047.
            set
            {
                if (value < 10)
                    value = 10;
                if (value > 2047)
                    value = 2047;
                _pointNumber = value;
                if (_instrument != null)
                    _instrument.SetPointNumber(_pointNumber);
            }
        }

        /// <summary>
        /// Defaults to logarithmic spacing; enum fields without an initializer, such as _repeatMode
        /// and the couplings, start at their enum's zero value.
        /// </summary>
        private SR780Instrument.FrequencyType _freqType = SR780Instrument.FrequencyType.Logarithmic;
        [Category("SR780 Settings"), 
        RefreshProperties(RefreshProperties.All), 
        Description("Frequency Type"), DisplayName("Frequency Type")]
        public SR780Instrument.FrequencyType FreqType
        {
            get
            {
                return _freqType;
            }
            // Stored and forwarded unchanged, with no range check.
            set
            {
                _freqType = value;
                if (_instrument != null)
                    _instrument.SetFrequencyType(_freqType);
            }
        }

        private SR780Instrument.ChannelCoupling _ch1Coupling;
        [Category("SR780 Settings"), 
        RefreshProperties(RefreshProperties.All), 
        Description("CH1(I) coupling"),
        DisplayName("CH1(I) coupling")]
        public SR780Instrument.ChannelCoupling CH1Coupling
        {
            get
            {
                return _ch1Coupling;
            }
            // Channel 1 is selected by the literal 1 passed to SetChannelCoupling; CH2Coupling
            // uses 2 with the same method.
            set
            {
                _ch1Coupling = value;
                if (_instrument != null)
                    _instrument.SetChannelCoupling(1, _ch1Coupling);
            }
        }

        private SR780Instrument.ChannelCoupling _ch2Coupling;
        [RefreshProperties(RefreshProperties.All), Category("SR780 Settings"),
        Description("CH2(E) coupling"),
        DisplayName("CH2(E) coupling")]
        public SR780Instrument.ChannelCoupling CH2Coupling
        {
            get
            {
                return _ch2Coupling;
            }
            set
            {
                _ch2Coupling = value;
                if (_instrument != null)
                    _instrument.SetChannelCoupling(2, _ch2Coupling);
            }
        }

        //设置通道电流档位
        static double[] _CurrentRangeTables = { 1E3, 1E2, 1E1, 1E0, 1E-1, 1E-2, 1E-3, 1E-4, 1E-5, 1E-6 };
        static double[] _maxRateTables = { 1E3, 200, 2E1, 2E0, 2E-1, 2E-2, 2E-3, 2E-4, 2E-5, 2E-6 };
        static double[] _minRateTables = { 1E0, 1E-1, 1E-2, 1E-3, 1E-4, 1E-5, 1E-6, 1E-7, 1E-8, 1E-9 };

        /// <summary>
        /// Default is 2 V, the same value the setter falls back to for non-positive input.
        /// </summary>
        private float _ch1Range = 2;
        [Category("SR780 Settings"), 
        DisplayName("CH1(I) Range (V)"), 
        RefreshProperties(RefreshProperties.All),
        Description("CH1(I) Range (V), must be positive, default 2")
        ]
        public float Ch1Range
        {
            get
            {
                return _ch1Range;
            }
            // Non-positive input is replaced by the 2 V default rather than clamped to a minimum,
            // so -1 or 0 becomes 2. There is no upper limit here.
            set
            {
                if (value <= 0)
                    value = 2;
                _ch1Range = value;
                if (_instrument != null)
                    _instrument.SetChannelRange(1, _ch1Range);
            }
        }

        private float _ch2Range = (float)0.1;
        [RefreshProperties(RefreshProperties.All), Category("SR780 Settings"),
        DisplayName("CH2(E) Range (V)"),
        Description("CH2(E) Range (V), must be positive, default 0.1")
        ]
        public float Ch2Range
        {
            get
            {
                return _ch2Range;
            }
            // Same rule as Ch1Range but with the 0.1 V default, so 0 becomes 0.1.
            set
            {
                if (value <= 0)
                    value = (float)0.1;
                _ch2Range = value;
                if (_instrument != null)
                    _instrument.SetChannelRange(2, _ch2Range);
            }
        }

        private SR780Instrument.ONOFF _AAFilter1 = SR780Instrument.ONOFF.ON;
        [Category("SR780 Settings"), 
        RefreshProperties(RefreshProperties.All), 
        Description("CH1 filter"),
        DisplayName("CH1(I) AA filter")]
        public SR780Instrument.ONOFF AAFilter1
        {
            get
            {
                return _AAFilter1;
            }
            // Stored and forwarded for channel 1 without checking; AAFilter2 does the same for
            // channel 2.
            set
            {
                _AAFilter1 = value;
                if (_instrument != null)
                    _instrument.SetChannelFilter(1, value);
            }
        }

        private SR780Instrument.ONOFF _AAFilter2 = SR780Instrument.ONOFF.ON;
        [Category("SR780 Settings")]
        [Description("CH2 filter"),
         DisplayName("CH2(E) AA filter"),
        RefreshProperties(RefreshProperties.All)]
        public SR780Instrument.ONOFF AAFilter2
        {
            get
            {
                return _AAFilter2;
            }
            set
            {
                _AAFilter2 = value;
                if (_instrument != null)
                    _instrument.SetChannelFilter(2, value);
            }
        }

        /// <summary>
        /// Displayed through UserConstantConverter and defaults to 0; any int is accepted.
        /// </summary>
        private int _userConstant = 0;
        [Category("SR780 Settings"), TypeConverter(typeof(UserConstantConverter)), 
        RefreshProperties(RefreshProperties.All),
        DisplayName("CH1(I) Amps/V"),
        Description("User constant")]
        public int UserConstant
        {
            get
            {
                return _userConstant;
            }
            // Forwarded as an int to SetUserConstant with no validation.
            set
            {
                _userConstant = value;
                if (_instrument != null)
                    _instrument.SetUserConstant(_userConstant);
            }
        }

        private SR780Instrument.GroundingMode _groundingCh1 = SR780Instrument.GroundingMode.GROUND;
        [Category("SR780 Settings"), 
        RefreshProperties(RefreshProperties.All), 
        DisplayName("CH1(I) grounding"),
        Description("CH1 grounding")]
        public SR780Instrument.GroundingMode GroundingCh1
        {
            get
            {
                return _groundingCh1;
            }
            // Both channels default to GROUND; the channel number 1 or 2 picks the input in
            // SetChannelGrounding.
            set
            {
                _groundingCh1 = value;
                if (_instrument != null)
                    _instrument.SetChannelGrounding(1, value);
            }
        }

        private SR780Instrument.GroundingMode _groundingCh2 = SR780Instrument.GroundingMode.GROUND;
        [Category("SR780 Settings")]
        [Description("CH2 grounding"),
         DisplayName("CH2(E) grounding"),
        RefreshProperties(RefreshProperties.All)]
        public SR780Instrument.GroundingMode GroundingCh2
        {
            get
            {
                return _groundingCh2;
            }
            set
            {
                _groundingCh2 = value;
                if (_instrument != null)
                    _instrument.SetChannelGrounding(2, value);
            }
        }

        /// <summary>
        /// Copies this object's stored values into the given instrument's own InstrumentSettings.
        /// Each assignment is therefore clamped again and forwarded to whatever instrument that
        /// settings object holds. Returns false if anything throws, including a null
        /// InstrumentSettings; assignments after the failing one are skipped, and earlier ones stay
        /// applied. A null instrument returns true with nothing done.
        /// </summary>
        public bool UpdateInstrument(SR780Instrument instrument)
        {
            bool ret = true;
            try
            {
                if (instrument != null)
                {
                    // The order below is the order in which values are forwarded, with a
                    // QueryEventStatus call after each assignment before the next one.
                    instrument.InstrumentSettings.SourceAmplitude = _sourceAmplitude;
                    instrument.QueryEventStatus();
                    instrument.InstrumentSettings.FrequencyStart = _frequencyStart;
                    instrument.QueryEventStatus();
                    instrument.InstrumentSettings.FrequencyStop = _frequencyStop;
                    instrument.QueryEventStatus();
                    instrument.InstrumentSettings.RepeatMode1 = _repeatMode;
                    instrument.QueryEventStatus();
                    instrument.InstrumentSettings.PointNumber = _pointNumber;
                    instrument.QueryEventStatus();
                    instrument.InstrumentSettings.FreqType = _freqType;
                    instrument.QueryEventStatus();
                    instrument.InstrumentSettings.CH1Coupling = _ch1Coupling;
                    instrument.QueryEventStatus();
                    instrument.InstrumentSettings.CH2Coupling = _ch2Coupling;
                    instrument.QueryEventStatus();
                    instrument.InstrumentSettings.Ch1Range = _ch1Range;
                    instrument.QueryEventStatus();
                    instrument.InstrumentSettings.Ch2Range = _ch2Range;
                    instrument.QueryEventStatus();
                    instrument.InstrumentSettings.AAFilter1 = _AAFilter1;
                    instrument.QueryEventStatus();
                    instrument.InstrumentSettings.AAFilter2 = _AAFilter2;
                    instrument.QueryEventStatus();
                    instrument.InstrumentSettings.UserConstant = _userConstant;
                    instrument.QueryEventStatus();
                    instrument.InstrumentSettings.GroundingCh1 = _groundingCh1;
                    instrument.QueryEventStatus();
                    instrument.InstrumentSettings.GroundingCh2 = _groundingCh2;
                    instrument.QueryEventStatus();
                }
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Returns fixed placeholder text; in the property grid the converter's empty string is
        /// shown instead.
        /// </summary>
        public override string ToString()
        {
            return "(...)";
        }
    }
}
