/*
 * Holds bias rejection settings (an on/off flag, an auto flag, a potential bias and a current
 * bias) for editing in a property grid. The nested converter lets the grid expand the object into
 * its four properties and shows the collapsed row as a short status string. The nested type editor
 * opens a modal dialog on the same instance. The setters only store values, and the numeric ranges
 * are declared through attributes rather than checked in code.
 */
using System;
using System.ComponentModel;
using System.Drawing.Design;

using NORRELIXInstrumentPool;

namespace DorviDor
{
    /// <summary>
    /// Bias rejection settings, edited in a modal dialog and shown collapsed as a short summary.
    /// </summary>
    [TypeConverter(typeof(CBiasRejectionSettings.CBiasRejectionConverter))]
    [Serializable]
    [Editor(typeof(CBiasRejectionSettings.CBiasRejectionTypeEditor), typeof(System.Drawing.Design.UITypeEditor))]
    public class CBiasRejectionSettings : CSettings
    {

        /// <summary>
        /// The constructor sets nothing, so a new instance starts disabled, not in auto mode, with
        /// both biases at zero.
        /// </summary>
        bool _Enabled;
        bool _Auto;
        int _Vbias;
        int _Ibias;

        public CBiasRejectionSettings()
            : base()
        {
        }

        public class CBiasRejectionTypeEditor : UITypeEditor
        {
            public CBiasRejectionTypeEditor()
            {
            }
            /// <summary>
            /// The dialog's grid edits the object itself; the dialog has no OK or Cancel button, so
            /// closing it keeps the edits, and the same object is returned either way.
            /// </summary>
            public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
            {
                // The cast gives null when the grid passes a value of another type, and the editor
                // is built with that null.
                using (CBiasRejectionEditor editor = new CBiasRejectionEditor(value as CBiasRejectionSettings))
                {
                    if (editor.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        return editor.BiasRejection;
                    }

                    return value;
                }
            }
            public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
            {
                // The Modal style makes the grid offer a button that calls EditValue, instead of a
                // drop-down.
                return UITypeEditorEditStyle.Modal;
            }
        }

        private class CBiasRejectionConverter : ExpandableObjectConverter
        {

            public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
            {
                // Converting to its own type is accepted so that ConvertTo below can hand back the
                // same instance unchanged.
                if (destinationType == typeof(CBiasRejectionSettings))
                    return true;

                return base.CanConvertTo(context, destinationType);
            }

            public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
            {
                
                // Only a settings instance becomes text; a null or foreign value falls through to
                // the base converter.
                if (destinationType == typeof(string) && value is CBiasRejectionSettings)
                {
                    CBiasRejectionSettings mySettings = (CBiasRejectionSettings)value;
                    string Auto=string.Empty;
                    // Gives "Enabled Auto", or "Disabled " with a trailing space when Auto is off.
                    string output = mySettings._Enabled? "Enabled" :"Disabled";
                    if (mySettings.Auto)
                    {
                        Auto = "Auto";
                    }
                    output = output +" " + Auto;
                    return output;
                }
                if (destinationType == typeof(CBiasRejectionSettings) && value is CBiasRejectionSettings)
                    return value;
                
                // Every other pair of value and destination type goes to
                // ExpandableObjectConverter, which also supplies the child properties shown when
                // the row is expanded.
                return base.ConvertTo(context, culture, value, destinationType);
            }
        }

        [Category("Parameters"), DisplayName("Enabled")]
        [DescriptionAttribute("Enable/Disable Bias Rejection")]
        public bool Enabled
        {
            set
            {
                _Enabled=value;
            }
            get
            {
                return _Enabled;
            }
        }

        [Category("Parameters"), DisplayName("Auto")]
        [DescriptionAttribute("Auto mode")]
        public bool Auto
        {
            set
            {
                _Auto = value;
            }
            get
            {
                return _Auto;
            }
        }

        /// <summary>
        /// Millivolts, validated to within ±15000.
        /// </summary>
        [Category("Parameters"), DisplayName("Potential Bias Rejection")]
        [DescriptionAttribute("Manually set potential bias rejection (-15000, 15000) mv")]
        [RangeValidation(-15000, 15000)]
        public int Vbias
        {
            set
            {
                // Any int is stored here, including values outside ±15000, because no check runs
                // in the setter.
                _Vbias = value;
            }
            get
            {
                return _Vbias;
            }
        }


        /// <summary>
        /// Thousandths of full scale, validated to within ±2000, so 1000 means half of full scale.
        /// </summary>
        [Category("Parameters"), DisplayName("Current Bias BR")]
        [DescriptionAttribute("Manually set current bias rejection (-2000, 2000) in thousandths of full scale")]
        [RangeValidation(-2000, 2000)]
        public int Ibias
        {
            set
            {
                // As with Vbias, the setter accepts any value, so -2000 and 5000 are both stored
                // as given.
                _Ibias = value;
            }
            get
            {
                return _Ibias;
            }
        }
    }

}
