/*
 * Holds the four sampling intervals a sweep uses, one per frequency band, and picks the interval
 * for a given frequency. The intervals are edited through a property grid, and each change calls
 * back into the owning ECSweepSine so it can refresh values derived from these settings. The owner
 * comes from the public constructor or from SetParent, and the setters need it to be set before
 * they run. Only the four intervals are serialized, under key names shared by the serialization
 * constructor and GetObjectData.
 */
using System;
using System.Linq;
using System.ComponentModel;
using NORRELIXInstrumentPool;
using System.Drawing.Design;
using System.Runtime.Serialization;
using System.Windows.Forms;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using System.Windows.Forms.Design;
using System.Windows.Forms.ComponentModel.Com2Interop;


namespace DorviDor
{
   [TypeConverter(typeof(CFrequencyRangeSettings.CFrequencyRangeSettingsConverter))]
  [Serializable]
  public class CFrequencyRangeSettings : ISerializable
  {
    /// <summary>
    /// Lets a property grid show the settings as an expandable node whose children are the four
    /// interval properties; converting to this same type passes the value through unchanged.
    /// </summary>
    private class CFrequencyRangeSettingsConverter :ExpandableObjectConverter
    {
      public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
      {
        if (destinationType == typeof(CFrequencyRangeSettings))
        {
          return true;
        }
        return base.CanConvertTo(context, destinationType);
      }

      public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
      {
        // An empty string leaves the collapsed row blank instead of showing the type name, while
        // expanding it still lists the child properties.
        if ((destinationType == typeof(string)) && (value is CFrequencyRangeSettings))
        {
          return (String.Empty);
        }
        if (destinationType == typeof(CFrequencyRangeSettings) && value is CFrequencyRangeSettings)
        {
          return value;
        }
        return base.ConvertTo(context, culture, value, destinationType);
      }
    }
    #region ECFrequencyRange Enumeration and Parameters
    /// <summary>
    /// Band edges in Hz used by GetSamplingRateForFrequency: each band includes its lower edge and
    /// excludes its upper one, except the last band, which also includes 100000.
    /// </summary>
    public static double FREQ0 = 0.001;
    public static  double FREQ1 = 1;
    public static  double FREQ2 = 1000;
    public static  double FREQ3 = 10000;
    public static  double FREQ4 = 100000;

    ECSweepSine _parent=null;
    public void SetParent(ECSweepSine parent)
    {
      _parent = parent;
    }
    /// <summary>
    /// Default intervals in microseconds for bands 1 to 4, from FREQ0–FREQ1 up to FREQ3–FREQ4,
    /// getting shorter as the band frequency rises.
    /// </summary>
    protected TimeObservable _samplingRateRange1 = new TimeObservable(1024, TimeUnits.usec);
    protected TimeObservable _samplingRateRange2 = new TimeObservable(32, TimeUnits.usec);
    protected TimeObservable _samplingRateRange3 = new TimeObservable(16, TimeUnits.usec);
    protected TimeObservable _samplingRateRange4 = new TimeObservable(4, TimeUnits.usec);

    /// <summary>
    /// The leading tabs are invisible, but they make the grid's alphabetical sort list the bands in
    /// ascending order, because three tabs sort before two, two before one, and one before none.
    /// </summary>
    [Browsable(true)]
    [RefreshProperties(RefreshProperties.All)]
    [DisplayName("\t\t\t1mHz-1Hz")]
    [TypeConverter(typeof(SampleRateRangeConverter))]
    [Description("The time interval in which the instrument samples the data in region of frequency 1mHz-1Hz")]
    [Category("Parameters")]
    public TimeObservable SamplingRateRange1
    {
      get { return _samplingRateRange1; }
      set
      {
        _samplingRateRange1 = value;
        // Requires _parent to be set, because the parent recomputes its values from these settings
        // after every change.
        _parent.UpdateValuesFromSettings();
      }
    }

    [Browsable(true)]
    [RefreshProperties(RefreshProperties.All)]
    [DisplayName("\t\t1Hz-1KHz")]
    [TypeConverter(typeof(SampleRateRangeConverter))]
    [Description("The time interval in which the instrument samples the data in region of frequency 1Hz-1KHz ")]
    [Category("Parameters")]
    public TimeObservable SamplingRateRange2
    {
      get { return _samplingRateRange2; }
      set
      {
        _samplingRateRange2 = value;
        _parent.UpdateValuesFromSettings();
      }
    }

    [Browsable(true)]
    [RefreshProperties(RefreshProperties.All)]
    [DisplayName("\t1kHz-10KHz")]
    [TypeConverter(typeof(SampleRateRangeConverter))]
    [Description("The time interval in which the instrument samples the data in region of frequency 1kHz-10KHz ")]
    [Category("Parameters")]
    public TimeObservable SamplingRateRange3
    {
      get { return _samplingRateRange3; }
      set
      {
        _samplingRateRange3 = value;
        _parent.UpdateValuesFromSettings();
      }
    }

    [Browsable(true)]
    [RefreshProperties(RefreshProperties.All)]
    [DisplayName("10KHz-100KHz")]
    [TypeConverter(typeof(SampleRateRangeConverter))]
    [Description("The time interval in which the instrument samples the data in region of frequency 10kHz-100KHz ")]
    [Category("Parameters")]
    public TimeObservable SamplingRateRange4
    {
      get { return _samplingRateRange4; }
      set
      {
        _samplingRateRange4 = value;
        _parent.UpdateValuesFromSettings();
      }
    }

    #region Helper Method
    /// <summary>
    /// Returns the interval for the band that contains freq, in whole microseconds; the int cast
    /// drops any fraction. With the defaults, 500 Hz falls in the 1 Hz–1 kHz band and gives 32, and
    /// exactly 100000 Hz gives 4. A frequency below 0.001 Hz, above 100000 Hz, or NaN matches no
    /// band and gets the fallback of 4.
    /// </summary>
    public int GetSamplingRateForFrequency(double freq)
    {
      int samplingRate = 4;
      if ((freq >= FREQ0) && (freq < FREQ1))
        samplingRate = (int)_samplingRateRange1.getValue(TimeUnits.usec);
      else if ((freq >= FREQ1) && (freq < FREQ2))
        samplingRate = (int)_samplingRateRange2.getValue(TimeUnits.usec);
      else if ((freq >= FREQ2) && (freq < FREQ3))
        samplingRate = (int)_samplingRateRange3.getValue(TimeUnits.usec);
      else if ((freq >= FREQ3) && (freq <= FREQ4))
        samplingRate = (int)_samplingRateRange4.getValue(TimeUnits.usec);

      return (samplingRate);

    }
    #endregion
    #endregion
    public CFrequencyRangeSettings(ECSweepSine parent)
    {
      _parent = parent;
    }

    /// <summary>
    /// Restores only the four intervals and leaves _parent null, so SetParent must be called before
    /// any interval setter is used.
    /// </summary>
    protected CFrequencyRangeSettings(SerializationInfo info, StreamingContext context)
    {
      _samplingRateRange1 = (TimeObservable)info.GetValue("samplingRateRange1", typeof(TimeObservable));
      _samplingRateRange2 = (TimeObservable)info.GetValue("samplingRateRange2", typeof(TimeObservable));
      _samplingRateRange3 = (TimeObservable)info.GetValue("samplingRateRange3", typeof(TimeObservable));
      _samplingRateRange4 = (TimeObservable)info.GetValue("samplingRateRange4", typeof(TimeObservable));
    }

    /// <summary>
    /// The key names must match those read in the serialization constructor, and the parent link is
    /// not stored.
    /// </summary>
    public void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      info.AddValue("samplingRateRange1", _samplingRateRange1);
      info.AddValue("samplingRateRange2", _samplingRateRange2);
      info.AddValue("samplingRateRange3", _samplingRateRange3);
      info.AddValue("samplingRateRange4", _samplingRateRange4);
    }
   }
}
