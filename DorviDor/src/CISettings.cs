/*
 * Holds the current-interrupt timing parameters of an instrument and pushes each change to it.
 * Every setter stores the value first and forwards it only when a parent settings object with a
 * live Instrument exists, so an instance made with the default constructor just records values.
 * UpdateInstrument resends the timing values in one pass. The fields are serialized under fixed
 * keys, and the nested converter and type editor let a property grid show the object as an
 * expandable row edited through a modal dialog.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Drawing.Design;
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace DorviDor
{
    [Serializable]
    [Editor(typeof(CISettings.CISettingsTypeEditor), typeof(UITypeEditor))]
    [TypeConverter(typeof(CISettings.CIConverter))]
    public class CISettings : NORRELIXInstrumentPool.CSettings
    {
        #region private   data
        /// <summary>
        /// Null when built by the default constructor or by deserialization, which turns off all
        /// forwarding to the instrument.
        /// </summary>
        private ECInstrumentSettings _parent;
        private int _ciCorrection;
        private int _ciPeriod = 100;
        private int _ciOpenTime = 200;
        /// <summary>
        /// Delay defaults are in 4 µs counts: 17 counts is 68 µs and 50 counts is 200 µs.
        /// </summary>
        private int _ciOpenDelay = 17;
        private int _ciClosedDelay = 50;
        #endregion

        #region constructors
        public CISettings()
        {
        }

        public CISettings(ECInstrumentSettings parent)
        {
            _parent = parent;
        }

        /// <summary>
        /// Reads the five values under the same keys GetObjectData writes, and a stream lacking any
        /// of them makes GetValue throw. _parent is not restored here.
        /// </summary>
        protected CISettings(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            _ciPeriod = (int)info.GetValue("ciPeriod", typeof(int));
            _ciOpenTime = (int)info.GetValue("ciOpenTime", typeof(int));
            _ciOpenDelay = (int)info.GetValue("ciOpenDelay", typeof(int));
            _ciClosedDelay = (int)info.GetValue("ciClosedDelay", typeof(int));
            _ciCorrection = (int)info.GetValue("ciCorrection", typeof(int));
        }

        #endregion

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);

            info.AddValue("ciPeriod", _ciPeriod);
            info.AddValue("ciOpenTime", _ciOpenTime);
            info.AddValue("ciOpenDelay", _ciOpenDelay);
            info.AddValue("ciClosedDelay", _ciClosedDelay);
            info.AddValue("ciCorrection", _ciCorrection);
        }


        /// <summary>
        /// Sends period, open time, open delay and closed delay in that order, and correction is
        /// forwarded only by its own setter. An exception from any call stops the rest and yields
        /// false. With no parent or instrument nothing is sent and the result is true.
        /// </summary>
        public bool UpdateInstrument()
        {
            bool bRes = true;

            try
            {
                if (_parent != null && _parent.Instrument != null)
                {
                    _parent.Instrument.SetCIPeriod(_ciPeriod);
                    _parent.Instrument.SetCIOpenTime(_ciOpenTime);
                    _parent.Instrument.SetCIOpenDelay(_ciOpenDelay);
                    _parent.Instrument.SetCIClosedDelay(_ciClosedDelay);
                }
            }
            catch(Exception)
            {
                bRes = false;
            }

            return bRes;
        }

        #region Properties

        /// <summary>
        /// ReadOnly keeps the grid from editing the value inline, so changes come through the modal
        /// editor. The leading tabs in the display names sort the five rows as period, open time,
        /// open delay, closed delay and correction, since more tabs sort earlier.
        /// </summary>
        [RefreshProperties(RefreshProperties.All)]
        [Browsable(true)]
        [Category("Parameters")]
        [ReadOnly(true)]
        [DisplayName("\t\t\t\tCI Period in msec")]
        [Description("CI Period ")]
        public int CiPeriod
        {
            // Unlike UpdateInstrument, this setter lets an exception from the instrument call
            // reach the caller, and the new value is already stored by then.
            set
            {
                _ciPeriod = value;
                if (_parent != null && _parent.Instrument != null)
                {
                    _parent.Instrument.SetCIPeriod(_ciPeriod);
                }
            }
            get { return _ciPeriod; }
        }

        [RefreshProperties(RefreshProperties.All)]
        [Browsable(true)]
        [Category("Parameters")]
        [ReadOnly(true)]
        [DisplayName("\t\t\tCI Open Time")]
        [Description("CI Open Time (µsec)")]
        public int CiOpenTime
        {
            set
            {
                _ciOpenTime = value;
                if (_parent != null && _parent.Instrument != null)
                {
                    _parent.Instrument.SetCIOpenTime(_ciOpenTime);
                }
            }
            get { return _ciOpenTime; }
        }

        [RefreshProperties(RefreshProperties.All)]
        [ReadOnly(true)]
        [Browsable(true)]
        [Category("Parameters")]
        [DisplayName("\t\tCI Open Delay (counts per 4 µsec)")]
        [Description("Current Interrupt Open Delay Duration in counts. 1 count = 4 µsec")]
        public int CIOpenDelay
        {
            set
            {
                _ciOpenDelay = value;
                if (_parent != null && _parent.Instrument != null)
                {
                    _parent.Instrument.SetCIOpenDelay(_ciOpenDelay);
                }
            }
            get { return _ciOpenDelay; }
        }

        [DisplayName("\tCI Closed Delay (counts per 4 µsec)")]
        [RefreshProperties(RefreshProperties.All)]
        [Browsable(true)]
        [ReadOnly(true)]
        [Category("Parameters")]
        [Description("Current Interrupt Closed Delay Duration in counts. 1 count = 4 µsec")]
        public int CIClosedDelay
        {
            set
            {
                _ciClosedDelay = value;
                if (_parent != null && _parent.Instrument != null)
                {
                    _parent.Instrument.SetCIClosedDelay(_ciClosedDelay);
                }
            }
            get { return _ciClosedDelay; }
        }

        [DisplayName("CI Correction")]
        [RefreshProperties(RefreshProperties.All)]
        [Browsable(true)]
        [ReadOnly(true)]
        [Category("Parameters")]
        [Description("Current Interrupt Correction in %")]
        public int CICorrection
        {
            set
            {
                _ciCorrection = value;
                if (_parent != null && _parent.Instrument != null)
                {
                    _parent.Instrument.SetCICorr(_ciCorrection);
                }
            }
            get
            {
                return _ciCorrection;
            }
        }
        #endregion

        private class CIConverter : ExpandableObjectConverter
        {

            public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
            {
                if (destinationType == typeof(CISettings))
                    return true;

                return base.CanConvertTo(context, destinationType);
            }

            public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture,
              object value, Type destinationType)
            {
                // An empty string leaves the collapsed grid row blank, while the expandable base
                // converter still lists the child properties.
                if (destinationType == typeof(string) && value is CISettings)
                    return string.Empty;

                if (destinationType == typeof(CISettings) && value is CISettings)
                    return value;
                return base.ConvertTo(context, culture, value, destinationType);
            }
        }

        public class CISettingsTypeEditor : UITypeEditor
        {

            /// <summary>
            /// We want a Modal editor dialog box
            /// </summary>
            public override System.Drawing.Design.UITypeEditorEditStyle GetEditStyle(System.ComponentModel.ITypeDescriptorContext context)
            {
                // Modal makes the property grid show an ellipsis button that opens the dialog from
                // EditValue.
                return UITypeEditorEditStyle.Modal;
            }

            public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
            {
                // A value that isn't CISettings reaches the dialog as null. On OK the dialog's
                // Settings object replaces the value. Otherwise the original is returned, and the
                // dialog is disposed either way.
                using (CISettingsEditor d = new CISettingsEditor(value as CISettings))
                {
                    if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        return d.Settings;
                    return value;
                }
            }

        }
    }
}
