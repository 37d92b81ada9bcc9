namespace NORRELIXInstrumentPool
{
    /// <summary>
    /// The physical kind of an observable. Processed is the kind of the state-word info,
    /// GenericUInt32 that of a plain number, ECTTLState that of a TTL state word.
    /// </summary>
    public enum ObservableType
    {
        Voltage,
        Current,
        Time,
        Temperature,
        Frequency,
        Phase,
        Resistance,
        StateBit,
        Processed,
        GenericUInt32,
        ECTTLState,
    }

    /// <summary>
    /// How an observable info produces its data: Measured ones are stored with each point,
    /// Calculated and Processed ones are computed on demand, Sampled and CalcData ones are made by
    /// post-processing.
    /// </summary>
    public enum ObservableInfoType
    {
        Measured,
        Calculated,
        Processed,
        Sampled,
        CalcData,
        eExtraProcessed,
    }

    /// <summary>
    /// The state of an observable info; Calculated ones are skipped when points are processed.
    /// </summary>
    public enum ObservableState
    {
        UserSelectable,
        Hidden,
        Calculated,
        Processed,
        CannotConfigure,
    }

    /// <summary>
    /// The plot axis an observable is meant for.
    /// </summary>
    public enum AxisType
    {
        None,
        Default,
        XAxis,
        YAxis,
        Y1Axis,
        Y2Axis,
        ZAXIS,
        AXIS1,
        HORIZONTAL_AXIS,
        VERTICAL_AXIS,
        P_AXIS,
        Secondary,
        eLinear,
        eXAxis1,
        eYAxis1,
        eXTime,
        FREQUENCY,
        IMPEDANCE,
        PHASE,
        TIME,
    }

    public enum LinkType
    {
        TcpIp,
    }

    /// <summary>
    /// The field delimiter of a log line.
    /// </summary>
    public enum DelType
    {
        Tab,
        Space,
        Comma,
    }

    /// <summary>
    /// The number format of a log line.
    /// </summary>
    public enum eFormatType
    {
        Fixed,
        Scientific,
    }

    /// <summary>
    /// The tags that name observables; each is its own name.
    /// </summary>
    public static class ObservableTag
    {
        public const string T = "T";
        public const string E = "E";
        public const string I = "I";
        public const string F = "F";
        public const string Z = "Z";
        public const string ZR = "ZR";
        public const string ZI = "ZI";
        public const string PHASE = "PHASE";
        public const string TEMP = "TEMP";
        public const string S_AUX = "S_AUX";
        public const string AUX1 = "AUX1";
        public const string AUX2 = "AUX2";
        public const string AUX3 = "AUX3";
        public const string State = "State";
        public const string CEPot = "CEPot";
        public const string CALC_E = "CALC_E";
        public const string CALC_I = "CALC_I";
        public const string E_SAMPLED = "E_SAMPLED";
        public const string I_SAMPLED = "I_SAMPLED";
        public const string I_SAMPLED_DIFF = "I_SAMPLED_DIFF";
        public const string I_SAMPLED_FORWARD = "I_SAMPLED_FORWARD";
        public const string I_SAMPLED_REVERSED = "I_SAMPLED_REVERSED";
        public const string I_SAMPLED_NORMAL = "I_SAMPLED_NORMAL";
        public const string I_SAMPLED_NORMAL_DIFF = "I_SAMPLED_NORMAL_DIFF";
        public const string FIT_MAG = "FIT_MAG";
        public const string FIT_PHASE = "FIT_PHASE";
        public const string RAMP_STATUS = "RAMP_STATUS";
        public const string RAMP_CYCLE = "RAMP_CYCLE";
        public const string PULSE_STATUS = "PULSE_STATUS";
        public const string PULSE_EDGE = "PULSE_EDGE";
        public const string PULSE_SYNC_TOGGLE = "PULSE_SYNC_TOGGLE";
        public const string ARBITRARY_WAVEFORM_STATUS = "ARBITRARY_WAVEFORM_STATUS";
        public const string ARBITRARY_WAVEFORM_TOGGLE = "ARBITRARY_WAVEFORM_TOGGLE";
        public const string CE_BIT = "CE_BIT";
        public const string CURRENT_RANGE = "CURRENT_RANGE";
        public const string FREQUENCY_TOGGLE = "FREQUENCY_TOGGLE";
    }
}
