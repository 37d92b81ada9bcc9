/*
 * Defines the shared base for built-in electrochemical experiments: it holds the instrument
 * settings and the open-circuit flag, serializes both, and drives the instrument around a run.
 * Before a run, Prerun arms the parent's sync event. Run finds the first EC instrument, binds the
 * settings to it, stops any leftover binary stream, drains the link, and makes sure the board's
 * averaging exponent matches the sampling rate. SendStartExptCommand and SendStopExptCommand then
 * start and stop the binary data stream. Observable registration, feedback-mode switching and
 * calculated-list building route through CalculateVirtualForm, which derived experiments override.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using NORRELIXInstrumentPool;
using System.Threading;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace DorviDor
{
    [Serializable()]
    public abstract class ECBuiltinExpt : ECAtomicStep, IDataErrorInfo, IDeserializationCallback
    {
        /// <summary>
        /// Starts true for new experiments; deserialization overwrites it with the stored
        /// "EndsOpenCircuit" value.
        /// </summary>
        protected bool _bEndsOpenCircuit = true;

        /// <summary>
        /// Creates settings tied back to this experiment and marks them local; OnDeserialization
        /// restores the same two links for objects that are read back.
        /// </summary>
        public ECBuiltinExpt():base(true)
        {
            _instrumentSettings = new ECInstrumentSettings(this);
            _instrumentSettings.BLocal = true;
        }

        #region Properties

        [Browsable(false)]
        [RefreshProperties(RefreshProperties.All)]
        [DisplayName("Ends Open Circuit")]
        [Description("Ends Open Circuit")]
        [Category("EC Parameters")]
        public virtual bool BEndsOpenCircuit
        {
            // Browsable(false) keeps this out of the property grid, so it changes only through
            // code or deserialization.
            get { return _bEndsOpenCircuit; }
            set { _bEndsOpenCircuit = value; }
        }

        #endregion

        #region IDataErrorInfo members

        string IDataErrorInfo.Error
        {
            // Returning null from both IDataErrorInfo members means bound editors never see a
            // validation error for this object.
            get { return null; }
        }

        string IDataErrorInfo.this[string columnName]
        {
            get { return null; }
        }
        #endregion

        #region Methods

        public override bool CheckParametersValidity(out string str)
        {
            // Every built-in experiment passes validation here with an empty message unless a
            // derived class overrides this.
            str = string.Empty;
            return true;
        }

        protected virtual void CommonInit()
        {
            UpdateParameters();
        }

        #endregion

        #region ISerializable members
       
        protected ECBuiltinExpt(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // The keys "InstrumentSettings1" and "EndsOpenCircuit" must stay identical to the ones
            // written in GetObjectData, or reading older saved data will throw.
            _instrumentSettings = (ECInstrumentSettings)info.GetValue("InstrumentSettings1", typeof(ECInstrumentSettings));           
            _bEndsOpenCircuit = (bool)info.GetValue("EndsOpenCircuit", typeof(bool));
        }

        void IDeserializationCallback.OnDeserialization(Object sender)
        {
            // The constructor above only reads the settings object; this callback runs after the
            // graph is built and re-links it to this experiment and marks it local before Init.
            _instrumentSettings.BLocal = true;
            _instrumentSettings.Experiment = this;
            _instrumentSettings.Init();
        }

        public bool SendAll(LabInstrument instrument, string totalCommands, bool bConsole=true)
        {
            try
            {                        
                // Splitting on both the delimiter and the terminator, with empty entries removed,
                // turns a batch such as "a;b\r" into separate commands "a" and "b", and each is
                // re-terminated before sending.
                string[] commands = totalCommands.Split(new string[] { RemoteCommands.DELIMITER, RemoteCommands.TERMINATOR },
                    StringSplitOptions.RemoveEmptyEntries);
                    
                for (int i = 0; i < commands.Length; i++)
                {
                    instrument.RunCommand(commands[i] + RemoteCommands.TERMINATOR, true, 0, 3000);
                }
                return true;
            }
            catch (Exception)
            {
                // Any exception ends the loop and returns false, but commands already sent are not
                // undone.
                return false;
            }            
        }

        public override void GetObjectData(SerializationInfo info,
                              StreamingContext context)
        {           
            base.GetObjectData(info, context);
            info.AddValue("InstrumentSettings1", _instrumentSettings);           
            info.AddValue("EndsOpenCircuit", _bEndsOpenCircuit);           
        }
        #endregion

        public override string getSettingsString()
        {
            // Produces the rate and average lines first, then the base settings, with the whole
            // block framed by CRLF.
            string result = "\r\n";

            result += "binningRate " + _binningRate + "\r\n";
            result += "samplingRate " + _samplingRate + "\r\n";
            result += "average " + _average + "\r\n";

            result += base.getSettingsString();

            result += "\r\n";
            return result;
        }

        public override void Prerun()
        {
            if (Parent != null)
            {
                // Sets sync mode on the parent and resets its sync event before the run begins;
                // when there is no parent, nothing happens.
                Parent.BSync = true;
                Parent.getSyncEvent().Reset();
            }
        }

        protected override void Run(List<LabInstrument> instrumentList, LabControl parent, BackgroundWorker worker)
        {
            ECInstrument ecInstrument = null;
            
            // Only the first ECInstrument in the list is used; any further ones are ignored.
            foreach(ILabInstrument li in instrumentList) {
                if(li is ECInstrument){
                    ecInstrument = (ECInstrument)li;
                    break;
                }
            }

            // With no EC instrument or no active link, Run returns quietly before base.Run is
            // reached, so nothing is sent.
            if (ecInstrument == null) return;
           
            if (_instrumentSettings == null)
            {
                // This fallback does not set BLocal, unlike the constructor and the
                // deserialization callback.
                _instrumentSettings = new ECInstrumentSettings(this);
            }
         
            _instrumentSettings.SetInstrument(ecInstrument);

            ComLink link = ecInstrument.ActiveLink;
            if (link == null) return;

            int bufferLength = 10000;
            byte[] tmpBuffer = new byte[bufferLength];

            base.Run(instrumentList, parent, worker);

            // The average is a quarter of the sampling period in microseconds, written straight to
            // the field so the Average setter's clamping and rounding do not apply; a 1024 µs
            // period gives 256.
            _average = (int)(_samplingRate.getValue(TimeUnits.usec) * 0.25);

            // just in case the board didn't stop after an aborted experiment
            link.Write(RemoteCommands.STOPBINARYDATA, true);
            
            // The pause after the stop command gives the board time to halt before the drain loop
            // reads.
            Thread.Sleep(100);// must need this

            // clear the response pool & buffer
            do
            {
            } while (link.ReadBytes(bufferLength, tmpBuffer, 1000) != 0);
            
            link.ClearBuffer();

            int averageFromInstrument = 0;
            bool bAverageMatches = false;

            // The instrument reports averaging as an exponent, so a reported 8 matches only when
            // _average is 256; if the query fails or the values differ, a new exponent is sent.
            if (ecInstrument.GetAveraging(out averageFromInstrument) && Math.Pow(2, averageFromInstrument) == _average)
            {
                bAverageMatches = true;
            }

            if (!bAverageMatches)
            {
                link.Write("avgexp " + DataAverageInExponent(_average) + RemoteCommands.TERMINATOR, true);
                // The two-second wait after avgexp lets the instrument apply the new averaging
                // before the front panel is updated.
                Thread.Sleep(2000);
            }

            _elapsedTime.Value = 0;

            // Update the hardwares in the front panel
            _instrumentSettings.UpdateInstrument(ecInstrument);          
        }

        public LabObservable CalcVirtForm(ObservableInfo info, LabDataPoint point)
        {
            // Points that are not ECDataPoint yield null rather than an exception.
            ECDataPoint dataPoint = point as ECDataPoint;

            if (dataPoint == null)
            {
                return null;
            }

            eFeedbackType feedbackType = eFeedbackType.eUnknown;

            // A current observable maps to galvanostat mode; every other type, voltage or not,
            // maps to potentiostat mode.
            if (info.Type == ObservableType.Current)
            {
                feedbackType = eFeedbackType.eGalvanostatMode;
            }
            else
            {
                feedbackType = eFeedbackType.ePotentiostatMode;
            }
            
            return CalculateVirtualForm(feedbackType, dataPoint.Time);
        }

        [Category("EC Parameters"),
         Description("The number of data averaging in this experiment. Must be a power-of-two interger in the range of 1 to 256.")]
        [Browsable(false)]
        public int Average
        {
            get { return _average; }
            set
            {
                // Clamps to 1..256 and then rounds down to the highest power of two: 100 finds bit
                // 6, since 100>>6 is 1 and 100>>7 is 0, and becomes 64; 1 matches no bit and stays
                // 1.
                if (value < 1)
                {
                    value = 1;
                }
                else if (value > 256)
                {
                    value = 256;
                }

                for (int bit = 1; bit <= 8; bit++)
                {
                    if ((value >> bit) != 0 && (value >> (bit + 1)) == 0)
                    {
                        value = 1 << bit;
                        break;
                    }
                }

                _average = value;
            }
        }

        protected override void SendStartExptCommand(LabInstrument instrument)
        {
            if (instrument != null)
            {
                // The instrument is prepared first, then the binary stream is requested, and
                // caching on the link starts last; a null instrument is skipped.
                instrument.Prerun();
                instrument.RunCommand(RemoteCommands.GETBINARYDATA, false, 0, 3000);
                instrument.ActiveLink.StartCaching();
            }
        }

        protected override void SendStopExptCommand(LabInstrument instrument)
        {
            // Stops the binary stream and clears the instrument's streaming flag.
            instrument.RunCommand(RemoteCommands.STOPBINARYDATA, false, 0, 3000);
            instrument.DataStreaming = false;
        }

        protected override void Preprocessing()
        {
            
        }

        protected override void Processing(LabDataBlob blob, LabDataPoint point)
        {
            base.Processing(blob, point);
        }

        protected override List<LabDataBlob> PostProcessing()
        {
            return (base.PostProcessing());
        }

        public override void RegisterObservables(LabProject project)
        {
            base.RegisterObservables(project);

            RegisterObservable(new ECObservableInfo(ObservableState.UserSelectable,
                                                    ObservableTag.E,
                                                    ObservableType.Voltage,
                                                    VoltageUnits.mV,
                                                    typeof(double),
                                                    AxisType.Y2Axis));

            RegisterObservable(new ECObservableInfo(ObservableState.UserSelectable,
                                                    ObservableTag.I,
                                                    ObservableType.Current,
                                                    CurrentUnits.mA,
                                                    typeof(double),
                                                    AxisType.Y1Axis));

            RegisterObservable(new ECObservableInfo(ObservableState.UserSelectable,
                                                    ObservableTag.T,
                                                    ObservableType.Time,
                                                    TimeUnits.usec,
                                                    typeof(double),
                                                    AxisType.XAxis));

            RegisterObservable(new ECObservableInfo(ObservableState.UserSelectable,
                                                    ObservableTag.TEMP,
                                                    ObservableType.Temperature,
                                                    TemperatureUnits.celcius,
                                                    typeof(double)));

            RegisterObservable(new ECObservableInfo(ObservableState.Hidden,
                                                    ObservableTag.S_AUX,
                                                    ObservableType.Voltage,
                                                    VoltageUnits.mV,
                                                    typeof(double)));

            RegisterObservable(new ECObservableInfo(ObservableState.Hidden,
                                                    ObservableTag.AUX1,
                                                    ObservableType.Voltage,
                                                    VoltageUnits.mV,
                                                    typeof(double)));

            RegisterObservable(new ECObservableInfo(ObservableState.Hidden,
                                                    ObservableTag.AUX2,
                                                    ObservableType.Voltage,
                                                    VoltageUnits.mV,
                                                    typeof(double)));

            RegisterObservable(new ECObservableInfo(ObservableState.Hidden,
                                                    ObservableTag.AUX3,
                                                    ObservableType.Voltage,
                                                    VoltageUnits.mV,
                                                    typeof(double)));

            RegisterStateObservables();
        }

        public override void UnregisterObservables(LabProject project)
        {
            // Clears every observable this experiment holds; the project argument is not
            // consulted.
            base.ClearObservables();
        }

        public virtual StandardObservable CalculateVirtualForm(eFeedbackType eType, double _dtime)
        {
            // The base gives no virtual form; derived experiments override this to supply the
            // computed value at a time given in microseconds.
            return null;
        }

        public override void UpdateFeedbackMode(eFeedbackType feedbackType)
        {
            ObservableInfo ivInfo = GetObservableInfo(ObservableTag.CALC_E);
            ObservableInfo icInfo = GetObservableInfo(ObservableTag.CALC_I);

            // Potentiostat mode shows the calculated E and hides the calculated I, and galvanostat
            // mode does the reverse. Any other mode leaves both unchanged but still triggers a
            // redisplay.
            if (feedbackType == eFeedbackType.ePotentiostatMode)
            {
                if (ivInfo != null)
                {
                    ivInfo.ActiveState = ObservableState.UserSelectable;
                    ivInfo.BVisible = true;
                }

                if (icInfo != null)
                {
                    icInfo.ActiveState = ObservableState.Hidden;
                    icInfo.BVisible = false;
                }
            }
            else if (feedbackType == eFeedbackType.eGalvanostatMode)
            {
                if (ivInfo != null)
                {
                    ivInfo.ActiveState = ObservableState.Hidden;
                    ivInfo.BVisible = false;
                }

                if (icInfo != null)
                {
                    icInfo.ActiveState = ObservableState.UserSelectable;
                    icInfo.BVisible = true;
                }
            }

            if (_parentProject != null)
            {
                _parentProject.Redisplay(this, true);
            }
        }

        protected override List<LabObservable> MakeCalculatedList(ObservableType observableType)
        {
            eFeedbackType eType = eFeedbackType.eUnknown;

            // Only voltage and current produce a calculated list; other observable types return
            // null.
            if (observableType == ObservableType.Voltage)
            {
                eType = eFeedbackType.ePotentiostatMode;
            }
            else if (observableType == ObservableType.Current)
            {
                eType = eFeedbackType.eGalvanostatMode;
            }
            else return (null);
            
            
            // The time list is looked up with msec units, but each value is read back in µs before
            // it is passed to CalculateVirtualForm. The result has one entry per time point, null
            // entries included.
            ObservableInfo timeInfo = new ObservableInfo(ObservableTag.T, ObservableType.Time, TimeUnits.msec);
            List<LabObservable> t_List = getObservableList(timeInfo);

            if (t_List == null)
            {
                return (null);
            }

            List<LabObservable> calculatedList = new List<LabObservable>();

            for (int i = 0; i < t_List.Count; i++)
            {
                calculatedList.Add(this.CalculateVirtualForm(eType, t_List[i].getValue(TimeUnits.usec)));
            }

            return (calculatedList);
        }

        public bool RunRampInit(LabInstrument instrument, int nRampType)
        {
            string returnValue = string.Empty;

            // The query text is the ramp program command, "? ", the ramp type and the terminator.
            // It succeeds only when a reply arrives within 3000 ms and parses to 0. A reply of "0"
            // returns true; "1" or a non-numeric reply returns false.
            if (!instrument.QueryCommand(RemoteCommands.RAMPPG + "? " + nRampType + RemoteCommands.TERMINATOR,
                                         ref returnValue, 3000))
            {
                return false;
            }

            try
            {
                int ret = Int32.Parse(returnValue);

                if (ret != 0)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        public bool RunPulseInit(LabInstrument instrument)
        {
            string returnValue = string.Empty;

            // Works the same way as RunRampInit but sends the pulse program query with no
            // argument; only a parsed reply of 0 counts as success.
            if (!instrument.QueryCommand(RemoteCommands.PPROGM + "?" + RemoteCommands.TERMINATOR, ref returnValue, 3000))
            {
                return false;
            }

            try
            {
                int ret = Int32.Parse(returnValue);

                if (ret != 0)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
    }
}
