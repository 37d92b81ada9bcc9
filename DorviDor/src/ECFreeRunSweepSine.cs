using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ECUtilLib;

using NORRELIXInstrumentPool;

namespace DorviDor
{
    [Serializable]
    public class ECFreeRunSweepSine : ECAtomicStep
    {
        #region Private Variables
        private uint _startRange;
        /// <summary>
        /// Prefix of the results file. PostProcessing appends "_", the frequency in kHz and
        /// "kHz.txt", for example "sweepSine_10kHz.txt".
        /// </summary>
        private string _fileName = "sweepSine";

        /// <summary>
        /// When true, PostProcessing ignores _startRange and _stopRange and uses every sample.
        /// </summary>
        private bool _useWholeRange = true;
        /// <summary>
        /// Exclusive end index of the analysed samples. It is clipped to the sample count, so the
        /// default 1024 takes at most that many samples.
        /// </summary>
        private uint _stopRange = 1024;

        private FrequencyObservable _freq = new FrequencyObservable(10, FrequencyUnits.kHz);

        #endregion


        #region Serialization
        public ECFreeRunSweepSine()
            : base(true)
        {
            _title = "Free-run Step with Sweep Sine Wave";
            // Set through the property so that UpdateParameters runs with the default settle time.
            SettleTime = new TimeObservable(10, TimeUnits.sec);      //By default, 10s first delay will be given
        }

        /// <summary>
        /// File name, range and frequency settings are restored after the base state; files saved
        /// without them keep their field defaults.
        /// </summary>
        protected ECFreeRunSweepSine(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Keys are read in order inside one try block. If a later key is missing, the earlier
            // ones are kept. For example, a stream without "freq" keeps the restored file name and
            // range but leaves the frequency at 10 kHz.
            try
            {
                _fileName = info.GetString("fileName");
                _useWholeRange = info.GetBoolean("useWholeRange");
                _startRange = info.GetUInt32("startRange");
                _stopRange = info.GetUInt32("stopRange");
                _freq = (FrequencyObservable)info.GetValue("freq", typeof(FrequencyObservable));
            }
            catch (SerializationException)
            {
            }
        }
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("fileName", _fileName);
            info.AddValue("useWholeRange", _useWholeRange);
            info.AddValue("startRange", _startRange);
            info.AddValue("stopRange", _stopRange);
            info.AddValue("freq", _freq);
        }

        public override string ToString()
        {
            return "ECFreeRunSweepSine";
        }

        #endregion

        #region Experiment Parameters


        [Description("The title of the current step.")]
        [Category("General")]
        public override string Title
        {
            get
            {
                return _title;
            }
            set
            {
                _title = value;
                // Notifies the parent control so that a renamed step is shown there.
                UpdateParentControl(this);
            }
        }
        /// <summary>
        /// This function computes the total amount of time to complete this EXPERIMENT STEP
        /// </summary>
        public override TimeObservable GetTotalStepTime() {
            // Returns a new object holding the settle time in seconds, so callers cannot change
            // _settle through it. Run uses this as the stream length unless burst mode replaces it
            // with _duration.
            return new TimeObservable(_settle.getValue(TimeUnits.sec), TimeUnits.sec);
        }
        #endregion

        #region Instrument Properties

        [Description("Instrument Settings")]
        [Browsable(false)]
        [Category("Instrument Settings")]
        [DisplayName("Parameters (Per experiment)")]
        public override ECInstrumentSettings InstrumentSettings
        {
            get
            {
                return _instrumentSettings;
            }
            set
            {
                _instrumentSettings = value;
            }
        }

        #endregion
            
        #region Extra Parameters
        [DisplayName("FileName")]
        [Category("Extra Parameters")]
        [RefreshProperties(RefreshProperties.All)]
        [Description("FileName to dump the results")]
        public string FileName {
            get {
                return _fileName;
            }
            set {
                this._fileName = value;
            }
        }



        [RefreshProperties(RefreshProperties.All)]
        [Description("Using the whole data for calculation ")]
        [Category("Extra Parameters")]
        [DisplayName("\t\t\tWhole Range")]
        public bool UseWholeRange {
            get {
                return _useWholeRange;
            }
            set {
                this._useWholeRange = value;
            }
        }


        [Category("Extra Parameters")]
        [RefreshProperties(RefreshProperties.All)]
        [DisplayName("\t\tStart Range")]
        [Description("Start Range")]
        public uint StartRange {
            get {
                return _startRange;
            }
            set {
                this._startRange = value;
            }

        }


        [Description("End Range")]
        [Category("Extra Parameters")]
        [RefreshProperties(RefreshProperties.All)]
        [DisplayName("\tEnd Range")]
        public uint StopRange {
            get {
                return _stopRange;
            }
            set {
                this._stopRange= value;
            }
        }


        [DisplayName("F")]
        [Category("Extra Parameters")]
        [Description("Frequency of sweep sine ")]
        [RefreshProperties(RefreshProperties.All)]
        public FrequencyObservable Freq {
            get {
                return _freq;
            }
            set {
                this._freq = value;
            }
        }

        #endregion

        #region EC Parameters
        [RefreshProperties(RefreshProperties.All)]
        [Category("EC Parameters")]
        [DisplayName("T1")]
        [Description("User defined duration of the experiment ")]
        public override TimeObservable SettleTime
        {
            get
            {
                return _settle;
            }
            set
            {
                _settle = value;
                // UpdateParameters runs after every change, so settings derived from the settle
                // time are recomputed.
                UpdateParameters();
            }
        }


        [Category("EC Parameters")]
        [Description("Time duration of this experiment")]
        [ReadOnly(true)]
        [RefreshProperties(RefreshProperties.All)]
        public override TimeObservable Duration
        {
            get
            {
                return _duration;
            }
            set
            {
                // In burst mode the duration is capped at _burstModeDuration. For example, a 5 s
                // burst limit with 8 s requested stores the 5 s object itself.
                if (_burstMode)
                {
                    if (value.getValue(TimeUnits.usec) > _burstModeDuration.getValue(TimeUnits.usec))
                        _duration = _burstModeDuration;
                    else
                        _duration = value;
                }
                else
                    _duration = value;
            }
        }
        #endregion

        protected override void SendStartExptCommand(LabInstrument instrument)
        {
            if (instrument != null)
            {
                // Prerun comes first, then the binary-data command, then caching on the link, so
                // that streamed bytes are captured from the start.
                instrument.Prerun();
                instrument.RunCommand(RemoteCommands.GETBINARYDATA, false);
                instrument.ActiveLink.StartCaching();
            }
        }

        protected override void SendStopExptCommand(LabInstrument instrument)
        {
            instrument.RunCommand(RemoteCommands.STOPBINARYDATA, false);
            instrument.DataStreaming = false;
        }

        protected override void Run(List<LabInstrument> instrumentList, LabControl parentCtl, System.ComponentModel.BackgroundWorker worker)
        {
            try
            {
                // A null list, no ECInstrument, or no active link ends the step silently without
                // running the base step.
                if (instrumentList == null)
                {
                    return;
                }

                ECInstrument ecinst = null;
                foreach (ILabInstrument instr in instrumentList)
                {
                    if (instr is ECInstrument)
                    {
                        ecinst = (ECInstrument)instr;
                        break;
                    }
                }
                if (ecinst == null)
                {
                    return;
                }
                ComLink lk = ecinst.ActiveLink;
                if (lk == null)
                {
                    return;
                }

                // The base step runs before the link is drained and averaging is configured.
                base.Run(instrumentList, parentCtl, worker);
                int length = 10000;
                byte[] buf = new byte[length];
                StringBuilder sb = new StringBuilder();
                // For example, a 64 usec sampling interval gives _average 16.
                _average = (int)(_samplingRate.getValue(TimeUnits.usec) * 0.25);  //Set average to be 1/4 of the sampling rate.

                //to stop data streaming first.
                lk.Write(RemoteCommands.STOPBINARYDATA, true);
                int bytesRead = 0;
                int totalbytes = 0;
                // Reads until one read returns no bytes, so data left streaming from earlier is
                // discarded before the new run.
                while (true)
                {
                    bytesRead = lk.ReadBytes(length, buf, 1000);
                    if (bytesRead == 0)
                        break;
                    totalbytes += bytesRead;
                }
                lk.ClearBuffer();
                //setup average

                int cura = 0;
                bool setted = false;
                // The avgexp command is skipped only when the instrument reports an exponent whose
                // power of two equals _average. In the example above, an exponent of 4 matches 16.
                // When _average is not a power of two, no exponent matches, so the command is
                // always sent. The 2 s sleep gives the instrument time to apply it.
                if(ecinst.GetAveraging(out cura) && Math.Pow(2, cura) == _average) {
                    setted = true;
                }
                if(!setted) {
                    lk.Write("avgexp " + DataAverageInExponent(_average).ToString()+RemoteCommands.TERMINATOR, true);
                    Thread.Sleep(2000);
                }

                _elapsedTime.Value = 0;
                _elapsedTime.Value = 0;
                TimeObservable totalSteptime = GetTotalStepTime();
                TimeObservable t0 = _elapsedTime.Clone() as TimeObservable;

                //I add this in case of bust mode true other wise just put PostPostDelay and PreDelay in between
                if (BurstMode) {
                    totalSteptime = _duration;
                }
                
                ecinst.BurstMode = this.BurstMode;
                // The try/finally makes sure STOPBINARYDATA is sent even when data processing
                // throws.
                try
                {
                    SendStartExptCommand(ecinst);
                    // Blocks until the total step time has elapsed. The stop command follows
                    // afterwards, also when processing throws.
                    CommonDataProcessing(ecinst,t0, totalSteptime, worker,WaveType.eFreeRun);
                }
                finally
                {
                    SendStopExptCommand(ecinst);
                }
                  
                

                
            }
            catch (Exception exc)
            {
                // Any failure in the step is shown to the user as an error message and not
                // rethrown.
                Utils.Message(exc.Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

        }


        protected override List<LabDataBlob> PostProcessing()
        {
            // The analysis below only writes a text file. The list from the base class is returned
            // unchanged whether or not the write succeeds.
            List<LabDataBlob> datacubes = base.PostProcessing();

            //I need to pull out the data from here and do my processing:
            List<ObservableInfo> infolist = getObservableInfoList();

            ObservableInfo currentInfo = null;
            ObservableInfo voltageInfo = null;
            ObservableInfo timeInfo = null;

            foreach(ObservableInfo oi in infolist) {
                // voltageInfo holds the E (voltage) observable and currentInfo holds the I (current)
                // observable. The loops below depend on this pairing.
                if(oi.ShortName == ObservableTag.E) {
                    voltageInfo = oi;
                }else if(oi.ShortName == ObservableTag.I) {
                    currentInfo = oi;
                }else if(oi.ShortName == ObservableTag.T) {
                    timeInfo = oi;
                }
            }

            List<double> Ie = new List<double>();
            List<double> Is = new List<double>();
            List<double> time = new List<double>();

            List<LabObservable> timeobs = getObservableList(timeInfo);
            // At least two time samples are needed. The standard deviation below divides by
            // Count-1.
            if(timeobs.Count <= 1) {
                return datacubes;
            }
            int startIndex, stopIndex;
            if(_useWholeRange) {
                startIndex = 0;
                stopIndex = timeobs.Count;
            }else {
                // Indices come straight from the user. If start is not below stop, no samples are
                // summed and length is zero or negative in the divisions below.
                startIndex = (int)_startRange;
                stopIndex = (int)_stopRange;
            }
            if(stopIndex > timeobs.Count) {
                stopIndex = timeobs.Count;
            }

            double Ecos = 0, Esin = 0;
            double Icos = 0, Isin = 0;
            // Freq in Hz divided by 1e6 gives cycles per microsecond. For example, 10 kHz gives
            // 0.01, so a sample at t = 25 usec has phase 2π·0.25 = π/2.
            double freq = Freq.getValue(FrequencyUnits.Hz) / 1e6;  //remember to convert to Hz to Mhz and the time back to microseconds to cancel each other out
            for(int i = startIndex; i < stopIndex; i++) {
                LabObservable E = GetObservable(timeInfo, voltageInfo, timeobs[i], i);
                LabObservable I = GetObservable(timeInfo, currentInfo, timeobs[i], i);

                double e1 = E.getValue(VoltageUnits.mV) * Math.Cos(2 * Math.PI * timeobs[i].getValue(TimeUnits.usec) * freq);
                double e2 = E.getValue(VoltageUnits.mV) * Math.Sin(2 * Math.PI * timeobs[i].getValue(TimeUnits.usec) * freq);

                double i1 = I.getValue(CurrentUnits.mA) * Math.Cos(2 * Math.PI * timeobs[i].getValue(TimeUnits.usec) * freq);
                double i2 = I.getValue(CurrentUnits.mA) * Math.Sin(2 * Math.PI * timeobs[i].getValue(TimeUnits.usec) * freq);

                Ecos += e1;
                Esin += e2;
                Icos += i1;
                Isin += i2;

            }

            // N is stop-start, the number of samples summed, e.g. 0..1000 sums and divides by
            // 1000.
            int length = stopIndex - startIndex;
            // Dividing by N and scaling by √2 turns each sum into an RMS-scaled component. For E =
            // A·cos(ωt+φ) over whole periods, the mean of E·cos is (A/2)·cos φ, so Ecos becomes
            // (A/√2)·cos φ and |E| becomes A/√2.
            Ecos = Ecos / (double)length;
            Ecos = Ecos * Math.Sqrt(2);

            Esin = Esin / (double)length;
            Esin = Esin * Math.Sqrt(2);

            double absVoltage = Math.Sqrt(Ecos * Ecos + Esin * Esin);

            Icos = Icos / (double)length;
            Icos = Icos * Math.Sqrt(2);

            Isin = Isin / (double)length;
            Isin = Isin * Math.Sqrt(2);

            double absCurrent = Math.Sqrt(Icos * Icos + Isin * Isin);

            // Impedance magnitude in mV/mA, which is ohms, as the ratio of the two RMS-scaled
            // magnitudes.
            double absImpedance = absVoltage / absCurrent;

            // Phase in degrees within (-180, 180]. The difference in the next step is folded back
            // into [-180, 180].
            double phaseV = Math.Atan2(Esin, Ecos) / Math.PI * 180;
            double phaseI = Math.Atan2(Isin, Icos) / Math.PI * 180;

            double phase = phaseV - phaseI;
            // The difference of two angles in (-180, 180] can reach ±360. For example, phaseV 170
            // and phaseI -170 give 340, which is folded to -20.
            if (phase > 180) phase -= 360;
            else if (phase < -180) phase += 360;

            double aveV = 0;
            double aveI = 0;
            // Unlike the correlation loop, the mean and spread always use every sample, whatever
            // the chosen range.
            for (int i = 0; i < timeobs.Count; i++)
            {
                LabObservable V = GetObservable(timeInfo, voltageInfo, timeobs[i], i);
                LabObservable I = GetObservable(timeInfo, currentInfo, timeobs[i], i);

                aveV += V.getValue(VoltageUnits.mV);
                aveI += I.getValue(CurrentUnits.mA);
                
            }

            double varV = 0;
            double varI = 0;
            aveV /= timeobs.Count;
            aveI /= timeobs.Count;

            for (int i = 0; i < timeobs.Count; i++)
            {
                LabObservable V = GetObservable(timeInfo, voltageInfo, timeobs[i], i);
                LabObservable I = GetObservable(timeInfo, currentInfo, timeobs[i], i);
                varV += (V.getValue(VoltageUnits.mV) - aveV) * (V.getValue(VoltageUnits.mV) - aveV);
                varI += (I.getValue(CurrentUnits.mA) - aveI) * (I.getValue(CurrentUnits.mA) - aveI);
            }
            varV /= (timeobs.Count-1);
            varI /= (timeobs.Count-1);

            // After the square root these are sample standard deviations in mV and mA, although
            // the file labels them VarE and VarI.
            varV = Math.Sqrt(varV);
            varI = Math.Sqrt(varI);

            string[] dat = new string[4];
            // The frequency in kHz is formatted with the default ToString, so a frequency such as
            // 2.5 kHz gives "name_2.5kHz.txt".
            string name = _fileName +"_"+ _freq.getValue(FrequencyUnits.kHz).ToString()+"kHz.txt";
            string date = DateTime.Now.ToString().Replace('/', '_').Replace(' ', '_').Replace(':', '_');
            date = date.Trim();
            // Results go into one text block with blank lines between groups: voltage components,
            // current components, spreads, then impedance and phases.
            dat[0] = "Ex=" + Ecos.ToString() + " Ey="+Esin.ToString()+" |E|=" + absVoltage.ToString() +"\r\n\r\n";
            dat[1] = "Ix=" + Icos.ToString() + " Iy=" + Isin.ToString() +" |I|=" + absCurrent.ToString() + "\r\n\r\n";
            dat[2] = "VarE=" + varV.ToString() + " VarI=" + varI.ToString() +"\r\n\r\n";
            dat[3] = "Z=" + absImpedance.ToString() + " phaseE=" + phaseV.ToString() + " phaseI="+phaseI.ToString()+"  phase=" + phase.ToString();
            if (WriteLinesToFile(dat[0]+dat[1]+dat[2]+dat[3], name))
                return datacubes;
            else
                return datacubes;
        }

        /// <summary>
        /// Opens a new log file, writes the text and always closes it in finally. Any exception is
        /// shown in a message box and reported as false.
        /// </summary>
        private bool WriteLinesToFile(string lines, string fileName) {
            CLogger log = new CLogger();
            log.FileName = fileName;
            try {
                log.OpenNew();
                log.Write(lines);
                return true;
            }catch(Exception e) {
                MessageBox.Show(e.Message); return false;
            }finally {
                log.Close();
            }
        }

        public override void RegisterObservables(LabProject project)
        {
            base.RegisterObservables(project);
            //you need to register and add all these observables!. a persistant observable is an observable which 
            //cannot be deleted.
            base.RegisterObservable(new ECObservableInfo(ObservableState.UserSelectable, ObservableTag.E,
            ObservableType.Voltage, VoltageUnits.mV, typeof(double), AxisType.XAxis, ObservableInfoType.Measured,
            "", true, true));

            base.RegisterObservable(new ECObservableInfo(ObservableState.UserSelectable, ObservableTag.I,
            ObservableType.Current, CurrentUnits.mA, typeof(double), AxisType.YAxis, ObservableInfoType.Measured,
            "", true, true));

            base.RegisterObservable(new ECObservableInfo(ObservableState.UserSelectable, ObservableTag.T,
            ObservableType.Time, TimeUnits.usec, typeof(double), AxisType.ZAXIS, ObservableInfoType.Measured,
            "", true, true));

            base.RegisterObservable(new ECObservableInfo(ObservableState.UserSelectable, ObservableTag.TEMP,
            ObservableType.Temperature, TemperatureUnits.celcius, typeof(double), AxisType.None, ObservableInfoType.Measured,
            "", true, true));

            // The auxiliary channels are registered hidden, so they are recorded but not offered
            // for user selection.
            base.RegisterObservable(new ECObservableInfo(ObservableState.Hidden, ObservableTag.S_AUX,
            ObservableType.Voltage, VoltageUnits.mV, typeof(double), AxisType.None,
            ObservableInfoType.Measured, "", true, true));

            base.RegisterObservable(new ECObservableInfo(ObservableState.Hidden, ObservableTag.AUX1,
            ObservableType.Voltage, VoltageUnits.mV, typeof(double), AxisType.None,
            ObservableInfoType.Measured, "", true, true));

            base.RegisterObservable(new ECObservableInfo(ObservableState.Hidden, ObservableTag.AUX2,
            ObservableType.Voltage, VoltageUnits.mV, typeof(double), AxisType.None,
            ObservableInfoType.Measured, "", true, true));

            base.RegisterObservable(new ECObservableInfo(ObservableState.Hidden, ObservableTag.AUX3,
            ObservableType.Voltage, VoltageUnits.mV, typeof(double), AxisType.None,
            ObservableInfoType.Measured, "", true, true));

            RegisterStateObservables();
        }

        public override void UnregisterObservables(LabProject project)
        {
            // Clears every observable of this step; the project argument is not used.
            ClearObservables();
        }

    }
}
