using System;
using NORRELIXInstrumentPool;
using ECUtilLib;
using System.Windows.Forms;

namespace DorviDor
{
    /// <summary>
    /// Invoke Delegate for thread invoke-ing
    /// </summary>
    public delegate void InvokeDelegate();

    /// <summary>
    /// Called to get called to log data for the current set of channels. Logging assumes that all 
    /// channels are logging and will block until all channels have written their data.
    /// </summary>
    public delegate bool DelegateLog();

    /// <summary>
    /// Delegate function for data blobbing
    /// </summary>
    public delegate bool DelegateDataBlob(NORRELIXInstrumentPool.LabDataBlob[] blobArray);

    /// <summary>
    /// Feedback Types
    /// </summary>
    public enum eFeedbackType
    {

        /// <summary>
        /// Potentiostat mode is the zero value, so an unset feedback field defaults to it.
        /// </summary>
        ePotentiostatMode = 0,
        eGalvanostatMode,
        eZRA,
        eCalibrate,
        eUnknown,
        eNoFeedback
    }

    /// <summary>
    /// Waveform type
    /// </summary>
    public enum WaveType
    {
        ePulse = 0,
        eRamp = 1,
        eArbitrary = 2,
        eFreeRun = 3,
        eUnknown = 4
    }

    /// <summary>
    /// Frequency sweep
    /// </summary>
    public enum FrequencyType
    {
        Linear = 0,
        Logarithmic = 1
    }

    /// <summary>
    /// Values are fixed at 0 to 2 because they may be stored or sent as numbers.
    /// </summary>
    public enum ECDataType
    {
        BASE = 0,
        TIME_CURRENT_VOLTAGE_RTD_STATE = 1,
        UNKNOWN = 2
    }

    /// <summary>
    /// Edges type
    /// </summary>
    public enum EdgesType
    {
        eFalling = 0,
        eRising,
        eUnknown
    }

    /// <summary>
    /// Pulse interface for Unipanel
    /// </summary>
    public interface IPulse
    {
        /// <summary>
        /// Returns the observable that the pulse is timed by, paired with the edge chosen by
        /// GetEdgeType.
        /// </summary>
        NORRELIXInstrumentPool.LabObservable GetTs();
        EdgesType GetEdgeType();
    }
}
