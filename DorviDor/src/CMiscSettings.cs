/*
 * Holds the miscellaneous hardware settings of an instrument: voltage ADC range, timebase state,
 * rotator output and the voltage and current ADC filter types. Each property setter stores its
 * value and sends it to the parent's instrument at once, while UpdateInstrument sends all five
 * together. Values are written to and read from a serialization stream by field name. Nested
 * converter classes turn the integer settings into choice lists for a property grid. An outer
 * converter shows the whole object as an expandable row.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Windows.Forms;
using ECUtilLib;
using NORRELIXInstrumentPool;


namespace DorviDor {
	[Serializable]
	[TypeConverter( typeof( CMiscSettings.CMiscsettingsConverter ) )]
	public class CMiscSettings : CSettings {
		/// <summary>
		/// Gives access to the Instrument that every setter and UpdateInstrument write to. It is
		/// not serialized, so after deserialization, or after the parameterless constructor,
		/// SetParent must be called before any setter runs.
		/// </summary>
		private ECInstrumentSettings _parent;
		/// <summary>
		/// Index into EadcRangeConverter's table, for example 0 for "±2V".
		/// </summary>
		private int _EadcRange;
		private int _timebaseState;
		private int _rotatorSettings;			//an integer denoting position in rotator output
		
		private int _eadcfilterType=2;			//default ADC filter and IADC filter are 10kHz filter.
		private int _iadcfilterType=2;

		public CMiscSettings() { }
		public CMiscSettings( ECInstrumentSettings parent ) {
			_parent = parent;
		}

		public void SetParent( ECInstrumentSettings parent ) {
			_parent = parent;
		}

		#region Serialization
		/// <summary>
		/// Keys must match those in GetObjectData exactly. A missing key is not caught here, so a
		/// stream lacking any of the five throws.
		/// </summary>
		protected CMiscSettings( SerializationInfo info, StreamingContext context )
			: base( info, context ) {
			_EadcRange = (int)info.GetValue( "EadcRange", typeof( int ) );
			_timebaseState = (int)info.GetValue( "timebaseState", typeof( int ) );
			_rotatorSettings = (int)info.GetValue( "rotatorSettings", typeof( int ) );
			_iadcfilterType = (int)info.GetValue( "iadcfiltertype", typeof( int ) );
			_eadcfilterType = (int)info.GetValue( "eadcfiltertype", typeof( int ) );
		}

		public override void GetObjectData( SerializationInfo info, StreamingContext context )
		{
			base.GetObjectData( info, context );
			info.AddValue( "EadcRange", _EadcRange );
			info.AddValue( "timebaseState", _timebaseState );
			info.AddValue( "rotatorSettings", _rotatorSettings );
			info.AddValue( "iadcfiltertype", _iadcfilterType );
			info.AddValue( "eadcfiltertype", _eadcfilterType );
		}
		#endregion

		/// <summary>
		/// Update the underlying instrument so that the hardware is updated to reflect this instrument setting.
		/// </summary>
		public bool UpdateInstrument() {
			bool retVal = true;
			// Sends the five values in a fixed order. If any call throws, including when _parent
			// is null, the rest are skipped and false is returned, but values already sent stay on
			// the hardware. When Instrument is null, nothing is sent and true is returned.
			try {
				if( _parent.Instrument != null ) {
					_parent.Instrument.SetEACDRange( _EadcRange );
					_parent.Instrument.SetTimeBase( _timebaseState );
					_parent.Instrument.SetRotator( _rotatorSettings );
					_parent.Instrument.SetIADCFilterType( _iadcfilterType );
					_parent.Instrument.SetEADCFilterType( _eadcfilterType );
				}
			}
			catch( Exception ) {
				retVal = false;
			}
			return retVal;
		}

		public override string ToString() {
			return "(...)";
		}

		#region Property Grid Properties
		[Category( "Parameters" )]
		[Description( "Eadc Range" )]
		[DisplayName( "Eadc Range" )]
		[RefreshProperties( RefreshProperties.All )]
		[ TypeConverter( typeof( EadcRangeConverter ) ) ]
		public int EadcRange {
			get {
				return _EadcRange;
			}
			set {
				// The value is stored first and then pushed to the hardware. Unlike
				// UpdateInstrument, this setter needs _parent to be set and does not catch
				// exceptions from the instrument.
				_EadcRange = value;
				if( _parent.Instrument != null ) {
					_parent.Instrument.SetEACDRange( _EadcRange );
				}
			}
		}


		[RefreshProperties( RefreshProperties.All )]
		[DisplayName( "Timebase State" )]
		[TypeConverter( typeof( TimebaseConverter ) )]
		[Description( "Timebase State" )]
		[Category( "Parameters" )]
		public int TimebaseState {
			get {
				return _timebaseState;
			}
			set {
				_timebaseState = value;
				if( _parent.Instrument != null ) {
					_parent.Instrument.SetTimeBase( _timebaseState );
				}
			}
		}

		/// <summary>
		/// The setter does not check the 0 to 10000 bounds itself, so code that sets the value
		/// directly can pass any integer to SetRotator.
		/// </summary>
		[DisplayName( "Rotaror Settings" )]
		[Description( "Rotator Settings  (0-10000) mV" )]
		[RangeValidation( 0, 10000 )]
		[Category( "Parameters" )]
		[RefreshProperties( RefreshProperties.All )]
		public int RotatorSettings {
			get {
				return _rotatorSettings;
			}
			set {
				_rotatorSettings = value;
				if( _parent.Instrument != null ) {
					_parent.Instrument.SetRotator( _rotatorSettings );
				}
			}
		}


		[DisplayName( "ADC Filter:Voltage" )]
		[RefreshProperties( RefreshProperties.All )]
		[TypeConverter( typeof( ACDFilterConverter ) )]
		[Description( "Select voltage adc filter" )]
		[Category( "Filter Settings" )]
		public int EADCfilterType{
			get{
				return _eadcfilterType;
			}
			set{
				_eadcfilterType = value;
				if( _parent.Instrument != null ) {
					_parent.Instrument.SetEADCFilterType( _eadcfilterType );
				}
			}
		}

		public string GetEADCFilterName() {
			// The stored index selects a label, for example 2 gives "10 kHz (anti-alias)". An
			// index outside 0 to 2 throws IndexOutOfRangeException.
			return ACDFilterConverter.getTables()[this._eadcfilterType];
		}

		[DisplayName( "ADC Filter:Current" )]
		[RefreshProperties( RefreshProperties.All )]
		[TypeConverter( typeof( ACDFilterConverter ) )]
		[Description( "Select current adc filter" )]
		[Category( "Filter Settings" )]
		public int IADCfilterType{
			get{
				return _iadcfilterType;
			}
			set{
				_iadcfilterType = value;
				if( _parent.Instrument != null ) {
					_parent.Instrument.SetIADCFilterType( _iadcfilterType );
				}
			}
		}

		public string GetIADCFilterName() {
			return ACDFilterConverter.getTables()[_iadcfilterType];
		}


		/// <summary>
		/// The integer property is a position in _tables, which AddValues passes to the base
		/// converter. Reordering or inserting entries changes the meaning of already saved
		/// settings.
		/// </summary>
		public class EadcRangeConverter : StringRangeConverter {
			public static string[] getTables() {
				return _tables;                       
			}

			private EadcRangeConverter() {
				AddValues( _tables );
			}

			static string[] _tables = new string[] { "±2V"
																	, "±5V"
																	, "±15"
														};
		}

	
		public class TimebaseConverter : StringRangeConverter {
			public static string[] getTables() {
				return _tables;
			}
			private TimebaseConverter() {
				AddValues( _tables );
			}

			static string[] _tables = new string[] { "Auto"
																	 ,"Manual"
														};
		}

		public class ACDFilterConverter : StringRangeConverter {
			public static string[] getTables() {
				return _tables;
			}
			private ACDFilterConverter() {
				AddValues( _tables );
			}

			static string[] _tables = new string[] {  "None"
																				, "10 Hz lowpass"
																				, "10 kHz (anti-alias)"
														};

		}





		/// <summary>
		/// Derives from ExpandableObjectConverter so the property grid can expand this object into
		/// its own properties.
		/// </summary>
		private class CMiscsettingsConverter : ExpandableObjectConverter {
			public override bool CanConvertTo( ITypeDescriptorContext context, Type destinationType ) {
				if( destinationType == typeof( CMiscSettings ) ) {
					return true;
				}
				return base.CanConvertTo( context, destinationType );
			}

			public override object ConvertTo( ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType )
			{
				// Returns an empty string so that the collapsed grid row shows no text beside the
				// expandable node.
				if( destinationType == typeof( string ) && value is CMiscSettings ) {
					return "";
				}
				if( destinationType == typeof( CMiscSettings ) && value is CMiscSettings ) {
					return value;
				}
				return base.ConvertTo( context, culture, value, destinationType );
			}
		}
		#endregion

	}
}
