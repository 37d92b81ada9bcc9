/*
 * Holds an instrument's control-loop parameters (feedback type, loop bandwidth, compliance limit
 * and voltage, bias rejection and external input mode) for editing in a property grid and for
 * binary serialization. Each property setter stores its value and, when the parent's Instrument
 * exists, sends it straight to the instrument. UpdateInstrument pushes all six settings at once.
 * Outside potentiostat mode, the feedback type also switches off the parent's IR compensation and
 * makes it read-only. _parent is not serialized but the setters dereference it, so SetParent must
 * run after deserialization or after the parameterless constructor before any property is set.
 */
using System;
using System.Linq;

using System.ComponentModel;

using System.Runtime.Serialization;
using NORRELIXInstrumentPool;

namespace DorviDor  
{
    [TypeConverter(typeof(ControlLoopSettings.ControlLoopConverter))]
    [Editor(typeof(ControlLoopSettings.ControlLoopTypeEditor), typeof(System.Drawing.Design.UITypeEditor))]
    [Serializable]
    public class ControlLoopSettings : CSettings
    {

        /// <summary>
        /// Excluded from serialization, so a deserialized instance has no parent until SetParent is
        /// called.
        /// </summary>
        [NonSerialized]
        private ECInstrumentSettings _parent;

        public ControlLoopSettings()
        {
        }


        public ControlLoopSettings(ECInstrumentSettings parent)
        {
            _parent = parent;
        }

        public void SetParent(ECInstrumentSettings parent)
        {
            _parent = parent;
        }

        public ECInstrumentSettings GetParent()
        {
            return _parent;
        }


        #region Serialization
        /// <summary>
        /// Reads back the six keys written by GetObjectData, whose names and types must match
        /// there. Fields are assigned directly, bypassing the setters, so nothing is sent to an
        /// instrument and _parent is not touched.
        /// </summary>
        protected ControlLoopSettings(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            _feedbacktype = (eFeedbackType)info.GetValue("feedbacktype", typeof(eFeedbackType));
            _controlLoopBandwidth = (int)info.GetValue("controlLoopBandwidth", typeof(int));
            _complianceLimit = (bool)info.GetValue("complianceLimit", typeof(bool));
            _biasRejection = (bool)info.GetValue("biasRejection", typeof(bool));
            _externalInputMode = (int)info.GetValue("externalInputMode", typeof(int));
            _complianceSetting = (int)info.GetValue("complianceSetting", typeof(int));
        }

        /// <summary>
        /// Base data goes first, then the same six keys the deserialization constructor reads.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);

            info.AddValue("feedbacktype", _feedbacktype);
            info.AddValue("controlLoopBandwidth", _controlLoopBandwidth);
            info.AddValue("complianceLimit", _complianceLimit);
            info.AddValue("biasRejection", _biasRejection);
            info.AddValue("externalInputMode", _externalInputMode);
            info.AddValue("complianceSetting", _complianceSetting);
        }



        /// <summary>
        /// Sends every setting in a fixed order, then applies the feedback-type rules to the
        /// parent. Any exception, including one from a null _parent, is caught and reported as
        /// false, and settings sent before the failure stay applied.
        /// </summary>
        public bool UpdateInstrument()
        {
            bool result = true;
            try
            {
                if (_parent.Instrument != null)
                {
                    _parent.Instrument.SetECMode(_feedbacktype);
                    _parent.Instrument.SetBandwidth(_controlLoopBandwidth);
                    _parent.Instrument.SetCEL(_complianceLimit);
                    _parent.Instrument.SetCELVoltage(_complianceSetting);
                    _parent.Instrument.SetBiasRejection(_biasRejection);
                    _parent.Instrument.SetExternalInputMode(_externalInputMode);
                }

                // Unlike the feedbacktype setter, this path does not clear currentRangeAuto; it
                // only changes that field's read-only state below.
                if (this._feedbacktype != eFeedbackType.ePotentiostatMode)
                {
                    _parent.IRCompensationSettings.Enabled = false;
                }

                // The read-only flag is true for every mode other than potentiostat, so switching
                // back to potentiostat makes both fields editable again.
                AttributeHelper.SetReadOnly(_parent.IRCompensationSettings,
                                            "Enabled",
                                            _feedbacktype != eFeedbackType.ePotentiostatMode);

                AttributeHelper.SetReadOnly(_parent,
                            "currentRangeAuto",
                            _feedbacktype != eFeedbackType.ePotentiostatMode);

            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }

        #endregion

        public class ControlLoopTypeEditor : System.Drawing.Design.UITypeEditor
        {
            public ControlLoopTypeEditor()
            {
            }
            public override object EditValue(System.ComponentModel.ITypeDescriptorContext context, IServiceProvider provider, object value)
            {
                // The dialog edits the current settings. OK returns the editor's
                // ControlLoopSettings, cancel returns the original value unchanged, and the using
                // block disposes the dialog either way.
                using (ControlLoopEditor _editor = new ControlLoopEditor(value as ControlLoopSettings))
                {
                    if (_editor.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        return _editor.ControlLoopSettings;
                    }

                    return value;
                }
            }
            public override System.Drawing.Design.UITypeEditorEditStyle GetEditStyle(System.ComponentModel.ITypeDescriptorContext context)
            {
                // Modal style makes the property grid show an ellipsis button that opens
                // EditValue.
                return System.Drawing.Design.UITypeEditorEditStyle.Modal;
            }
        }



        /// <summary>
        /// Shows the settings as "(...)" in the grid while still letting the grid expand their
        /// sub-properties.
        /// </summary>
        private class ControlLoopConverter : ExpandableObjectConverter
        {
            public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
            {
                if (destinationType == typeof(ControlLoopSettings))
                    return true;

                return base.CanConvertTo(context, destinationType);
            }

            public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
            {

                if (destinationType == typeof(string) && value is ControlLoopSettings)
                {
                    return "(...)";
                }
                if (destinationType == typeof(ControlLoopSettings) && value is ControlLoopSettings)
                    return value;

                return base.ConvertTo(context, culture, value, destinationType);
            }
        }

        /// <summary>
        /// The numbers match positions in the ExternalLoopModeConverter list: 0 is "Disabled", 1 is
        /// "Write to scan" and 2 is "Direct Control".
        /// </summary>
        public enum ExternalInputValue : int
        {
            Disabled = 0,
            AddToScan = 1,
            DirectControl =2
        }

        //------------
        // Property Stuff 
        //-----------

        [Category("Parameters"), DisplayName("Feedback type")]
        [DescriptionAttribute("Feedback type")]
        [RefreshProperties(RefreshProperties.All)]
        [TypeConverter(typeof(FeedbackTypeConverter))]
        public eFeedbackType feedbacktype
        {

            // The steps run in order: store the value, clear IR compensation and auto current
            // range when leaving potentiostat mode, update both read-only flags, send the mode,
            // then let the parent react through UpdateFeedbackMode. RefreshProperties.All makes
            // the grid re-read every property so the changed flags show.
            set
            {
                _feedbacktype = value;
                if (this._feedbacktype != eFeedbackType.ePotentiostatMode)
                {
                    this._parent.IRCompensationSettings.Enabled = false;
                    this._parent.currentRangeAuto = false;
                }

                AttributeHelper.SetReadOnly(_parent.IRCompensationSettings,
                            "Enabled",
                            _feedbacktype != eFeedbackType.ePotentiostatMode);

                AttributeHelper.SetReadOnly(_parent,
                            "currentRangeAuto",
                            _feedbacktype != eFeedbackType.ePotentiostatMode);


                if (_parent.Instrument != null)
                {
                    _parent.Instrument.SetECMode(_feedbacktype);
                }

                this._parent.UpdateFeedbackMode(_feedbacktype);
            }
            get
            {
                return _feedbacktype;
            }
        }
        private eFeedbackType _feedbacktype;

        [Category("Parameters"), DisplayName("Control Loop Bandwidth")]
        [DescriptionAttribute("Select control loop bandwidth")]
        [RefreshProperties(RefreshProperties.All)]
        [TypeConverter(typeof(ControlLoopBandwidthConverter))]
        public int controlLoopBandwidth
        {
            // The value is a position in the ControlLoopBandwidthConverter list, not a frequency,
            // and it goes to SetBandwidth unchanged.
            set
            {
                _controlLoopBandwidth = value;
                if (_parent.Instrument != null)
                {
                    this._parent.Instrument.SetBandwidth(_controlLoopBandwidth);
                }
            }
            get
            {
                return _controlLoopBandwidth;
            }

        }


        public class ControlLoopBandwidthConverter : StringRangeConverter
        {
            /// <summary>
            /// Entries run from the highest bandwidth down. getTables returns this same array, so
            /// changing its elements changes the list for every converter.
            /// </summary>
            static private string[] _tables = new string[] { "1MHz", "100kHz", "10kHz", "1kHz", "100Hz", "10Hz" };
            public static string[] getTables()
            {
                return _tables;
            }
            private ControlLoopBandwidthConverter()
            {
                base.AddValues(_tables);
            }
        }


        /// <summary>
        /// Starts at position 1, which is "100kHz" in the bandwidth list.
        /// </summary>
        private int _controlLoopBandwidth = 1;

        [Category("Parameters"), DisplayName("Compliance Limit")]
        [DescriptionAttribute("Enable/Disable Compliance Limit")]
        [RefreshProperties(RefreshProperties.All)]
        public bool ComplianceLimit
        {
            set
            {
                _complianceLimit = value;
                if (_parent.Instrument != null)
                {
                    this._parent.Instrument.SetCEL(_complianceLimit);
                }
            }
            get
            {
                return _complianceLimit;
            }
        }
        /// <summary>
        /// The compliance limit starts enabled.
        /// </summary>
        private bool _complianceLimit = true;

        [Category("Parameters"), DisplayName("Compliance Settings")]
        [DescriptionAttribute("Enable/Disable Compliance Settings in mv")]
        [RefreshProperties(RefreshProperties.All)]
        [RangeValidation(500, 30000)]
        public int ComplianceSetting
        {
            set
            {
                _complianceSetting = value;
                if (_parent.Instrument != null)
                {
                    this._parent.Instrument.SetCELVoltage(_complianceSetting);
                }
            }
            get
            {
                return _complianceSetting;
            }
        }
        /// <summary>
        /// The default of 3000 lies inside the 500 to 30000 bounds declared on the property.
        /// </summary>
        private int _complianceSetting = 3000;

        [Category("Parameters"), DisplayName("Bias Rejection")]
        [DescriptionAttribute("Enable/Disable Bias Rejection")]
        [RefreshProperties(RefreshProperties.All)]
        public bool BiasRejection
        {
            set
            {
                _biasRejection = value;
                if (_parent.Instrument != null)
                {
                    this._parent.Instrument.SetBiasRejection(_biasRejection);
                }
            }
            get
            {
                return _biasRejection;
            }
        }
        /// <summary>
        /// Starts false, the bool default.
        /// </summary>
        private bool _biasRejection;

        [Category("Parameters"), DisplayName("External input mode")]
        [DescriptionAttribute("Enable/Disable External Input Mode")]
        [RefreshProperties(RefreshProperties.All)]
        [TypeConverter(typeof(ExternalLoopModeConverter))]
        public int ExternalInputMode
        {
            set
            {
                _externalInputMode = value;
                if (_parent.Instrument != null)
                {
                    this._parent.Instrument.SetExternalInputMode(_externalInputMode);
                }
            }
            get
            {
                return _externalInputMode;
            }
        }

        public class ExternalLoopModeConverter : StringRangeConverter
        {
            static private string[] _tables = new string[] {
                                                                "Disabled",
                                                                "Write to scan",
                                                                "Direct Control"
                                                            };
            public static string[] getTables()
            {
                return _tables;
            }
            private ExternalLoopModeConverter()
            {
                base.AddValues(_tables);
            }
        }
        /// <summary>
        /// Starts at 0, which is the "Disabled" position and ExternalInputValue.Disabled.
        /// </summary>
        private int _externalInputMode;

        public class FeedbackTypeConverter : StringRangeConverter
        {
            static private string[] _tables = new string[] { "Potentiostatic", 
                                                        "Galvanostatic", 
                                                        "ZRA"};
            public static string[] getTables()
            {
                return _tables;
            }
            private FeedbackTypeConverter() : base()
            {
                base.AddValues(_tables);
            }

            // Converts the feedback type value to its display string
            public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
            {
                // The enum's integer value indexes the list filled by AddValues, so a value of 1
                // yields "Galvanostatic". Negative values fall through to the base conversion. An
                // index past the end throws, and that is rethrown as a plain Exception.
                if (value is eFeedbackType)
                {
                    try
                    {
                        int index = (int)value;
                        if (index >= 0)
                        {
                            return _values[index];
                        }
                    }
                    catch (Exception)
                    {
                        throw new Exception("Cant convert to value!");
                    }
                }

                return base.ConvertTo(context, culture, value, destinationType);
            }
        }
    }
}
