namespace NORRELIXInstrumentPool
{
    /// <summary>
    /// The physical kind of an observable.
    /// </summary>
    public enum ObservableType
    {
        Voltage,
        Current,
        Time,
        Frequency,
        Phase,
        Resistance,
    }

    /// <summary>
    /// How an observable info produces its data: measured and stored with each point, calculated
    /// on demand, or processed.
    /// </summary>
    public enum ObservableInfoType
    {
        Measured,
        Calculated,
        Processed,
    }

    /// <summary>
    /// The state of an observable info; Calculated ones are skipped when points are processed.
    /// </summary>
    public enum ObservableState
    {
        UserSelectable,
        Calculated,
    }

    /// <summary>
    /// The plot axis an observable is meant for.
    /// </summary>
    public enum AxisType
    {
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
    /// The tags that name observables; each is its own name.
    /// </summary>
    public static class ObservableTag
    {
        public const string T = "T";
        public const string F = "F";
        public const string Z = "Z";
        public const string ZR = "ZR";
        public const string ZI = "ZI";
        public const string PHASE = "PHASE";
    }
}
