/*
 * Defines a single-frequency sine wave experiment and a controlled current step. The sine
 * experiment keeps its amplitude, DC offset and frequency as observables, with defaults of 50 mV,
 * 0 mV and 10 kHz, and saves them by name. It keeps its instrument settings local, so edits are
 * stored without being sent to the instrument. Run takes the first ECInstrument from the list,
 * drains stale bytes from its link, sets sample averaging if needed, sends the sine parameters and
 * start commands, and streams data until processing ends. It sends the stop command even when
 * processing throws. The current step only sets its title and leaves serialization to its base.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Text;
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Threading;
using System.Linq;

using ECUtilLib;
using NORRELIXInstrumentPool;

namespace DorviDor
{
	[Serializable]
    public class ECSine : ECBuiltinExpt, IDataErrorInfo
    {
        #region Member/propery
        /// <summary>
        /// Field initializers run before any constructor, so these defaults survive when a saved
        /// stream lacks the matching keys.
        /// </summary>
        NORRELIXInstrumentPool.VoltageObservable _DCOffset = new NORRELIXInstrumentPool.VoltageObservable(0, NORRELIXInstrumentPool.VoltageUnits.mV);
        NORRELIXInstrumentPool.VoltageObservable _E0 = new NORRELIXInstrumentPool.VoltageObservable(50, NORRELIXInstrumentPool.VoltageUnits.mV);
        NORRELIXInstrumentPool.FrequencyObservable _freq = new NORRELIXInstrumentPool.FrequencyObservable(10, NORRELIXInstrumentPool.FrequencyUnits.kHz);

        /// <summary>
        /// The settings are marked local, so their setters store values without sending them to the
        /// instrument.
        /// </summary>
        public ECSine()
            : base()
        {
            _instrumentSettings = new ECInstrumentSettings(this);
            _instrumentSettings.BLocal = true;
            _title = "Single Frequency Sine Wave Experiment";
            // The settle time doubles as the run length: Run takes it from GetTotalStepTime unless
            // burst mode is on.
            SettleTime = new NORRELIXInstrumentPool.TimeObservable(10, NORRELIXInstrumentPool.TimeUnits.sec);
            CommonInit();
        }

        #region Constructor & Serialization & Clone
        protected ECSine(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Creates a fresh settings object marked local, as the default constructor does.
            _instrumentSettings = new ECInstrumentSettings(this);
            _instrumentSettings.BLocal = true;
            //make it backward compatible: files saved without them keep the defaults
            try
            {
                // The keys are read in order, and the first missing one throws, which skips any
                // later keys too. A stream with DCOffset but no E0 restores the offset and keeps
                // the default amplitude and frequency.
                _DCOffset = (NORRELIXInstrumentPool.VoltageObservable)info.GetValue("DCOffset", typeof(NORRELIXInstrumentPool.VoltageObservable));
                _E0 = (NORRELIXInstrumentPool.VoltageObservable)info.GetValue("E0", typeof(NORRELIXInstrumentPool.VoltageObservable));
                _freq = (NORRELIXInstrumentPool.FrequencyObservable)info.GetValue("Freq", typeof(NORRELIXInstrumentPool.FrequencyObservable));
            }
            catch (SerializationException)
            {
            }
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // Key names must match those read by the deserialization constructor.
            info.AddValue("DCOffset", _DCOffset);
            info.AddValue("E0", _E0);
            info.AddValue("Freq", _freq);
        }

        #endregion

        #region Mandatory methods
        override public string ToString()
        {
            return "ECSine";
        }

        #endregion

        #region Interface Implementation

        #region LabAction
        [Category("General")]
        [Description("Sine wave experiment.")]
        public override string Title
        {
            get { return _title; }
            set
            {
                _title = value;
				UpdateParentControl(this);
            }
        }

        public override NORRELIXInstrumentPool.TimeObservable GetTotalStepTime()
        {

            // Returns a new observable holding the settle time in milliseconds, so callers can
            // change it without touching _settle; the default 10 s gives 10000 ms.
            return new NORRELIXInstrumentPool.TimeObservable(_settle.getValue(NORRELIXInstrumentPool.TimeUnits.msec), NORRELIXInstrumentPool.TimeUnits.msec);
        }
        #endregion                

       
       #endregion

        #region Properties

        [DisplayName("DC VOffset")]
        [Description("DC VOffset  of sine wave ")]
        [Category("Extra Parameters")]
        [RefreshPropertiesAttribute(RefreshProperties.All)]
        public NORRELIXInstrumentPool.VoltageObservable DCOffset
        {
            get { return _DCOffset; }
            set
            {
                _DCOffset = value;
            }
        }
        [DisplayName("Amplitude")]
        [Description("Amplitude of sine wave ")]
        [Category("Extra Parameters")]
        [RefreshPropertiesAttribute(RefreshProperties.All)]
        public NORRELIXInstrumentPool.VoltageObservable E0
        {
            get { return _E0; }
            set
            {
                _E0 = value;
            }
        }
        [DisplayName("F")]
        [Description("Frequency of sine wave ")]
        [Category("Extra Parameters")]
        [RefreshPropertiesAttribute(RefreshProperties.All)]
        public NORRELIXInstrumentPool.FrequencyObservable Freq
        {
            get { return _freq; }
            set
            {
                _freq = value;
            }
        }
   
        [DisplayName("T1")]
        [Description("User defined duration of the experiment ")]

        [RefreshPropertiesAttribute(RefreshProperties.All)]
        [Category("EC Parameters")]
        public override NORRELIXInstrumentPool.TimeObservable SettleTime
        {
            get { return _settle; }
            set
            {
                _settle = value;
                UpdateParameters();
            }
        }

        [Description("Time duration of this experiment")]
        [ReadOnly(true)]
        [RefreshPropertiesAttribute(RefreshProperties.All)]
        [Category("EC Parameters")]
        public override NORRELIXInstrumentPool.TimeObservable Duration
        {
            get { return _duration; }
            set
            {
                // In burst mode the duration is capped at the burst-mode duration, compared in
                // microseconds. Above the cap, the field takes the same object as
                // _burstModeDuration rather than a copy, so later changes to one show in the
                // other.
                if (_burstMode == true)
                {
                    if (value.getValue(TimeUnits.usec) > _burstModeDuration.getValue(TimeUnits.usec))
                    {
                        _duration = _burstModeDuration;
                    }
                    else
                    {
                        _duration = value;
                    }
                }
                else
                {
                    _duration = value;
                }
            }
        }

        #endregion

        #region Overrides

        protected override void SendStartExptCommand(LabInstrument instrument)
        {
            if (instrument == null)
                return;

            // All sine parameters go out as one string: a reset, then amplitude in mV, frequency
            // in µHz and offset in mV, each followed by the delimiter. With the defaults, the
            // frequency is sent as 10 kHz = 10,000,000,000 µHz.
            StringBuilder sb = new StringBuilder();
            sb.Append(RemoteCommands.EISRST);
            sb.Append(RemoteCommands.DELIMITER);
            sb.Append("EISAMP ");
            sb.Append(_E0.getValue(VoltageUnits.mV));
            sb.Append(RemoteCommands.DELIMITER);
            sb.Append("EISFRQ ");
            sb.Append(_freq.getValue(FrequencyUnits.uHz));
            sb.Append(RemoteCommands.DELIMITER);
            sb.Append("EISOFS ");
            sb.Append(_DCOffset.getValue(VoltageUnits.mV));
            sb.Append(RemoteCommands.DELIMITER);

            SendAll(instrument, sb.ToString(), true);

            // The base start command runs after the parameters are sent and before the output is
            // enabled below.
            base.SendStartExptCommand(instrument);                

            // The builder is reused for the output and enable commands, which end with the
            // terminator instead of the delimiter.
            sb.Clear();
            sb.Append(RemoteCommands.EISOUT);
            sb.Append(RemoteCommands.DELIMITER);
            sb.Append("CEENAB 1");
            sb.Append(RemoteCommands.TERMINATOR);
            instrument.RunCommand(sb.ToString(), false, 0, 3000);            
         }

        protected override void SendStopExptCommand(LabInstrument instrument)
        {
            // Stops binary streaming on the instrument and clears its streaming flag.
            instrument.RunCommand(RemoteCommands.STOPBINARYDATA,false,0,3000);
            instrument.DataStreaming = false;        
         }

        protected override void Run(List<LabInstrument> instrumentList, LabControl parentCtl, BackgroundWorker worker)
        {
            try
            {
                // Returns quietly when there is no list, no ECInstrument or no active link; only
                // the first ECInstrument in the list is used.
                if (instrumentList == null)
                {
                    return;
                }

                ECInstrument instrument = null;
                foreach (ILabInstrument li in instrumentList)
                {
                    if (li is ECInstrument)
                    {
                        instrument = (ECInstrument)li;
                        break;
                    }
                }
                if (instrument == null)
                {
                    return;
                }

                ComLink link = instrument.ActiveLink;
                if (link == null)
                {
                    return;
                }

                // The base run happens only after an instrument and a link are found.
                base.Run(instrumentList, parentCtl, worker);
                int BUF_SIZE = 10000;
                byte[] data = new byte[BUF_SIZE];
                StringBuilder sb = new StringBuilder();

                // The averaging count is a quarter of the sampling interval in µs, truncated; a
                // 100 µs interval gives 25.
                _average = (int)(_samplingRate.getValue(TimeUnits.usec) * 0.25);

                // Stops any binary stream, then reads 10000-byte blocks with a 1000 timeout
                // argument until a read returns nothing. This keeps leftover bytes from mixing
                // into the new data.
                link.Write(RemoteCommands.STOPBINARYDATA,true);
                int bytesRead = 0;
                int dataBytesRead = 0;
                while (true)
                {
                    //Clear buffer
                    bytesRead = link.ReadBytes(BUF_SIZE, data, 1000);
                    if (bytesRead == 0) break;
                    dataBytesRead += bytesRead;
                }
                link.ClearBuffer();

                int ave = 0;
                bool averageMatches = false;
                // The instrument's averaging value is treated as a power-of-two exponent, and the
                // setting is left alone only when 2^ave equals _average. An average of 16 with
                // exponent 4 matches. A count that is not a power of two, such as 25, never
                // matches, so avgexp is sent on every run, followed by a 2 s pause.
                if (instrument.GetAveraging(out ave) && Math.Pow(2, ave) == _average)
                {
                    averageMatches = true;
                }

                if (!averageMatches)
                {
                    link.Write("avgexp " + DataAverageInExponent(_average).ToString() + RemoteCommands.TERMINATOR, true);
                    Thread.Sleep(2000);
                }
                _elapsedTime.Value = 0;
                _elapsedTime.Value = 0;

                // The run length is the settle time, or the duration in burst mode. _previousTime
                // is a copy of the zeroed elapsed time, so it starts at 0.
                TimeObservable _TotalTimeInWhole = GetTotalStepTime();
                TimeObservable _previousTime = _elapsedTime.Clone() as TimeObservable;
                if (BurstMode == true)
                {
                    _TotalTimeInWhole = _duration;
                }

                // Burst mode is set on the instrument before the start command goes out.
                instrument.BurstMode = BurstMode;
                try
                {
                    SendStartExptCommand(instrument);
                    // Blocks until processing finishes or the worker stops; the stop command
                    // follows it even when processing throws.
                    CommonDataProcessing(instrument, _previousTime, _TotalTimeInWhole, worker, WaveType.eFreeRun);
                }
                finally
                {
                    SendStopExptCommand(instrument);
                }
            }
            catch (Exception exc)
            {
                // Errors are shown in a message box and not rethrown, so the caller sees a normal
                // return.
                Utils.Message(exc.Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        #region Observables

         override public void RegisterObservables(LabProject project)
        {
            base.RegisterObservables(project);
            bool dataCollectChared = true;
            base.RegisterObservable(new ECObservableInfo(ObservableState.UserSelectable, ObservableTag.E, ObservableType.Voltage, VoltageUnits.mV, typeof(double),
            AxisType.Default, ObservableInfoType.Measured, string.Empty, true, dataCollectChared));

            base.RegisterObservable(new ECObservableInfo(ObservableState.UserSelectable, ObservableTag.I, ObservableType.Current, CurrentUnits.mA, typeof(double),
                AxisType.AXIS1, ObservableInfoType.Measured, string.Empty, true, dataCollectChared));

			base.RegisterObservable(new ECObservableInfo(ObservableState.UserSelectable, ObservableTag.T, ObservableType.Time, TimeUnits.usec, typeof(double),
				AxisType.XAxis, ObservableInfoType.Measured, string.Empty, true, dataCollectChared));

			base.RegisterObservable(new ECObservableInfo(ObservableState.UserSelectable, ObservableTag.TEMP, ObservableType.Temperature, TemperatureUnits.celcius, typeof(double),
				AxisType.Secondary, ObservableInfoType.Measured, string.Empty, true, dataCollectChared));

			base.RegisterObservable(new ECObservableInfo(ObservableState.Hidden, ObservableTag.S_AUX, ObservableType.Voltage, VoltageUnits.mV, typeof(double),
                AxisType.Secondary, ObservableInfoType.Measured, string.Empty, true, dataCollectChared));

			base.RegisterObservable(new ECObservableInfo(ObservableState.Hidden, ObservableTag.AUX1, ObservableType.Voltage, VoltageUnits.mV, typeof(double),
				AxisType.Secondary, ObservableInfoType.Measured, string.Empty, true, dataCollectChared));

			base.RegisterObservable(new ECObservableInfo(ObservableState.Hidden, ObservableTag.AUX2, ObservableType.Voltage, VoltageUnits.mV, typeof(double),
				AxisType.Secondary, ObservableInfoType.Measured, string.Empty, true, dataCollectChared));

			base.RegisterObservable(new ECObservableInfo(ObservableState.Hidden, ObservableTag.AUX3, ObservableType.Voltage, VoltageUnits.mV, typeof(double),
                AxisType.Secondary, ObservableInfoType.Measured, string.Empty, true, dataCollectChared));
            RegisterStateObservables();
        }

        override public void UnregisterObservables(LabProject project)
        {
            base.ClearObservables();
        }

        #endregion

        #endregion
        #endregion  
    }

    /// <summary>
    /// A controlled current step with no fields of its own. It passes true to its base constructor,
    /// sets its title, and leaves serialization to the base class.
    /// </summary>
    [Serializable]
    public class ECCtlCur: ECAtomicStep
    {
        #region Member/propery

        public ECCtlCur()
            : base(true)
        {
            _title = "Controlled Current Step";
        }

        #region Constructor & Serialization & Clone
        /// <summary>
        /// Nothing extra to read, since GetObjectData writes nothing beyond the base data.
        /// </summary>
        protected ECCtlCur(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {

        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }

        #endregion

        #region Mandatory methods
        override public string ToString()
        {
            return "ECCtlCur";
        }
        #endregion

        #region Interface Implementation

        #region LabAction
        [Description("Title of this step")]
        [Category("General")]
        public override string Title
        {
            get { return _title; }
            set
            {
                _title = value;
				UpdateParentControl(this);
            }
        }

        #endregion
        #endregion
    
        #endregion

    }
}
