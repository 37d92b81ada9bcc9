/*
 * Holds the IR compensation options shown in a property grid: an enable flag, a compensation type,
 * and nested current-interrupt and positive-feedback settings that are sent to the parent's
 * instrument. The parent ECInstrumentSettings supplies the instrument and the control-loop mode.
 * The parent is not serialized, so an object that was deserialized or built without one needs
 * SetParent before IRType can be set or UpdateInstrument can succeed. Changing IRType hides
 * whichever nested settings object does not match the chosen type. Setters send changes at once
 * when an instrument is reachable, while UpdateInstrument resends the whole set.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using NORRELIXInstrumentPool;

namespace DorviDor
{
    [Serializable()]
    [TypeConverter(typeof(IRCompensationConverter))]
    public class IRCompensationSettings : CSettings
    {
        public enum eIRType { eCIBoost, ePositiveFeedback };
        private ECInstrumentSettings _parent;
        private bool _EnabledIR;
        private CISettings _ciSettings;
        private PositiveFeedbackSettings _positiveFeedbackSettings;
        /// <summary>
        /// Defaults to ePositiveFeedback, which is 1; 0 means CI boost, following the enum's order.
        /// </summary>
        private int _irType = (int) eIRType.ePositiveFeedback;
        /// <summary>
        /// The same parent is passed on to both nested settings objects.
        /// </summary>
        public IRCompensationSettings(ECInstrumentSettings parent){
            _parent = parent;
            _ciSettings = new CISettings(parent);
            _positiveFeedbackSettings = new PositiveFeedbackSettings(parent);
        }

        /// <summary>
        /// Only this object's parent is replaced; the nested CISettings and
        /// PositiveFeedbackSettings keep whatever parent they were built with.
        /// </summary>
        public void SetParent(ECInstrumentSettings parent){
            _parent = parent;
        }

        /// <summary>
        /// Builds the nested settings without a parent; _parent stays null until SetParent is
        /// called.
        /// </summary>
        public IRCompensationSettings() {
            _ciSettings = new CISettings();
            _positiveFeedbackSettings = new PositiveFeedbackSettings();
        }

        /// <summary>
        /// Reads back the four keys written by GetObjectData, so the key strings must match on both
        /// sides. _parent is not among them and stays null.
        /// </summary>
        protected IRCompensationSettings(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
            _ciSettings = (CISettings)info.GetValue("CISettings", typeof(CISettings));
            _positiveFeedbackSettings = (PositiveFeedbackSettings)info.GetValue("PositiveFeedbackSettings", typeof(PositiveFeedbackSettings));
            _EnabledIR = (Boolean)info.GetValue("EnabledIR", typeof(Boolean));
            _irType = (Int32)info.GetValue("IRType", typeof(Int32));
        }

        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("CISettings", _ciSettings);
            info.AddValue("PositiveFeedbackSettings", _positiveFeedbackSettings);
            info.AddValue("EnabledIR", this._EnabledIR);
            info.AddValue("IRType", _irType);
        }

        /// <summary>
        /// Any exception gives false, including the NullReferenceException when no parent is set.
        /// The enable flag and type are sent only in potentiostat mode, but the nested settings are
        /// updated whenever an instrument exists. With no instrument nothing is sent and the result
        /// is true.
        /// </summary>
        public bool UpdateInstrument()
        {
            bool ret = true;

            try
            {
                if (_parent.Instrument != null)
                {
                    if (_parent.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
                    {
                        _parent.Instrument.SetIRCompensation(this._EnabledIR);
                        _parent.Instrument.SetIRType(_irType
                            );
                    }
                    _ciSettings.UpdateInstrument();
                    _positiveFeedbackSettings.UpdateInstrument();
                }
            }catch (Exception)
            {
                ret = false;
            }
            return ret;
        }
        [Description("Enable/Disable IR Compensation")]
        [DisplayName("\t\t\t\tEnabled")]
        [ReadOnly(false)]
        [Category("Parameters")]
        [Browsable(true)]
        [RefreshProperties(RefreshProperties.All)]
        public bool Enabled
        {
            get { return _EnabledIR; }
            set {

                // The flag is stored even when offline, so a later UpdateInstrument sends it. When
                // the link is connected the flag goes out at once, and IRType is assigned its own
                // value. That resends the type and refreshes which nested settings are browsable.
                // This path does not check the control-loop mode the way UpdateInstrument does.
                _EnabledIR = value;
                if (_parent != null && _parent.Instrument != null && _parent.Instrument.ActiveLink != null && _parent.Instrument.ActiveLink.IsConnected())
                {
                    _parent.Instrument.SetIRCompensation(this._EnabledIR);
                    this.IRType = _irType;
                }
            }
        }

        public class IRTypeConverter : StringRangeConverter
        {
            /// <summary>
            /// The entries follow eIRType's order: CI boost first, positive feedback second.
            /// </summary>
            private static string[] _tables = new string[] { "CI Boost(F)", " Positive Feedback(T)"};
            private IRTypeConverter()
            {
               AddValues(_tables);
               
            }

            public static string[] getTables() {
                return _tables;
            }
        }

        [Description("Positive Feedback or CI Boost")]
        [DisplayName("\t\t\tCompensation Type")]
        [ReadOnly(false)]
        [Category("Parameters")]
        [Browsable(true)]
        [RefreshProperties(RefreshProperties.All)]
        [TypeConverter(typeof(IRTypeConverter))]
        public int IRType
        {
            get {
                return _irType;
            }
            set {
                _irType = value;
                // Only the nested settings that match the type stay visible in the grid. A value
                // of 1 shows PositiveFeedbackSettings and hides CISettings, 0 does the reverse,
                // and any other value hides both. This setter reads _parent without a null check,
                // so it throws when no parent is set.
                AttributeHelper.SetBrowsable(this, "PositiveFeedbackSettings", value == (int)eIRType.ePositiveFeedback);
                AttributeHelper.SetBrowsable(this, "CISettings", value == (int)eIRType.eCIBoost);
                if (_parent.Instrument != null) {
                    _parent.Instrument.SetIRType(_irType);
                }
            }
        }

        [Description("Current Interrupt Settings")]
        [DisplayName("\t\tCI Settings")]
        [Category("Parameters")]
        [Browsable(true)]
        [RefreshProperties(RefreshProperties.All)]
        public CISettings CISettings
        {
            get { return _ciSettings; }
            set { 
                _ciSettings = value;
            }
        }

        [Description("Positive Feedback Settings")]
        [DisplayName("\tPositive Feedback Settings")]
        [Category("Parameters")]
        [Browsable(true)]
        [RefreshProperties(RefreshProperties.All)]
        public PositiveFeedbackSettings PositiveFeedbackSettings
        {
            get { return _positiveFeedbackSettings; }
            set {
                _positiveFeedbackSettings = value;
            }
        }

        /// <summary>
        /// ExpandableObjectConverter lets the grid expand the object. As text it shows the
        /// placeholder "(...)", and converting to its own type returns the same instance.
        /// </summary>
        public class IRCompensationConverter : ExpandableObjectConverter
        {
            public override bool CanConvertTo(
               ITypeDescriptorContext context, Type destinationType)
            {
                if (destinationType == typeof(IRCompensationSettings))
                    return true;

                return base.CanConvertTo(context, destinationType);
            }
            public override object ConvertTo(
               ITypeDescriptorContext context, CultureInfo culture,
               object value, Type destinationType)
            {

                if (destinationType == typeof(string) && value is IRCompensationSettings)
                {
                    return "(...)";
                }

                if (destinationType == typeof(IRCompensationSettings) && value is IRCompensationSettings)
                    return value;
                return base.ConvertTo(context, culture, value, destinationType);
            }
        }
    }
}
