/*
 * Free-run acquisition step that streams binary data from the first electrochemical instrument in
 * the list for a set time. Run sends the base parameters, stops any old stream and drains the
 * link. It updates the averaging setting only when it differs, then streams between
 * SendStartExptCommand and SendStopExptCommand. The step time comes from SettleTime, or from the
 * clamped Duration in burst mode. RegisterObservables declares the measured channels the step
 * produces.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Runtime.Serialization;
using ECUtilLib;
using NORRELIXInstrumentPool;
using DorviDor;
#endregion

namespace DorviDor
{
    [Serializable]
    public class ECFreeRun : ECAtomicStep
    {
        /// <summary>
        /// New steps start with a 10 s settle time, which is the free-run length GetTotalStepTime
        /// reports.
        /// </summary>
        public ECFreeRun()
            : base(true)
        {
            _title = "Free-run Step";
            SettleTime = new TimeObservable(10.0, TimeUnits.sec);
        }

        protected ECFreeRun(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }

        public override string ToString()
        {
            return "ECFreeRun";
        }

        #region EC Observable Parameters

        [Category("General"), Description("The title of the current step.")]
        public override string Title
        {
            get { return _title; }
            // Setting the title also notifies the parent control so it can refresh how it shows
            // this step.
            set
            {
                _title = value;
                UpdateParentControl(this);
            }
        }

        #endregion

        /// <summary>
        /// The step length is the settle time, rebuilt in seconds; the 10 s default gives a 10 s
        /// step.
        /// </summary>
        public override TimeObservable GetTotalStepTime()
        {
            return new TimeObservable(_settle.getValue(TimeUnits.sec), TimeUnits.sec);
        }
        #region ECAtomicStep Members
        [DisplayName("Parameters (Per experiment)"), Browsable(false),
        Description("Instrument Settings"), Category("Instrument Settings")]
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
        
        /// <summary>
        /// Shown as T1 in the grid; any change recomputes the dependent parameters.
        /// </summary>
        [Description("User defined duration of the experiment "),DisplayName("T1"),
        Category("EC Parameters"), RefreshProperties(RefreshProperties.All)]
        public override TimeObservable SettleTime
        {
            get { return _settle; }
            set
            {
                _settle = value;
                UpdateParameters();
            }            
        }
        
        [Description("Time duration of this experiment"), Category("EC Parameters"),
        RefreshProperties(RefreshProperties.All), ReadOnly(true)]
        public override TimeObservable Duration
        {
            get
            {
                
                return _duration;
            }
            // In burst mode the value is capped at the burst-mode duration, compared in
            // microseconds: with a 5 s cap, setting 8 s stores the 5 s cap object and setting 3 s
            // stores 3 s. Outside burst mode any value is stored unchanged.
            set
            {
                if (_burstMode)
                {
                    if(value.getValue(TimeUnits.usec) > _burstModeDuration .getValue( TimeUnits.usec))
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
       
        /// <summary>
        /// Order matters: Prerun first, then the GETBINARYDATA command, then caching on the active
        /// link so incoming bytes are collected from the start of the stream. A null instrument
        /// sends nothing.
        /// </summary>
        protected override void SendStartExptCommand(LabInstrument instrument)
        {
            if (instrument != null)
            {
                instrument.Prerun();                
                instrument.RunCommand(RemoteCommands.GETBINARYDATA, false, 0, 3000); // Send the GETBINARYDATA command
     
                instrument.ActiveLink.StartCaching();
            }
        }

        /// <summary>
        /// Stops the binary stream on the instrument and clears its streaming flag.
        /// </summary>
        protected override void SendStopExptCommand(LabInstrument instrument)
        {
            instrument.RunCommand(RemoteCommands.STOPBINARYDATA,false,0,3000);
            instrument.DataStreaming = false;            
        }

        protected override void Run( List<LabInstrument> instrumentList, LabControl parentCtl, System.ComponentModel.BackgroundWorker worker)        
        {            
            try
            {                
                // Only the first ECInstrument in the list is used; a null list, no such instrument
                // or no active link ends the run without sending anything.
                if (instrumentList == null) return;                                                
                ECInstrument instrument = null;
                foreach (ILabInstrument i in instrumentList)
                {
                    if (i is ECInstrument)
                    {
                        instrument = (ECInstrument)i;
                        break;
                    }
                }
                if (instrument == null) return;

                ComLink link = instrument.ActiveLink;
                if (link == null) return;


                // Send initial parameter commands
                base.Run(instrumentList, parentCtl, worker);  

                //Containers for dataacquisition
                int MAX_ACQ_LENGTH = 10000;
                var buf = new byte[MAX_ACQ_LENGTH];
                var sb = new StringBuilder();
                // The averaging count is a quarter of the sampling interval in microseconds,
                // truncated: a 64 us interval gives 16.
                _average = (int)(_samplingRate.getValue(TimeUnits.usec) * 0.25);

                // A stop is sent first so any stream left running ends before the old bytes are
                // drained.
                link.Write(RemoteCommands.STOPBINARYDATA, true);// bypass StrCommand layer       

                // Clear buffer before getting binary data
                int dataread=0;
                int totalReadBytes = 0;
                // Reads up to 10000 bytes per call with a 1000 timeout argument, and loops until a
                // read returns nothing, so stale data from an earlier stream is thrown away; the
                // link buffer is then cleared as well.
                do
                {
                    dataread = link.ReadBytes(MAX_ACQ_LENGTH, buf, 1000);
                    totalReadBytes += dataread;
                    if (dataread == 0)
                    {                       
                        break;
                    }
                } while (true);                
                link.ClearBuffer();

                // Send the experimental parameters to the embedded instrument

                int averagingCode = 0;

                bool avgmatch = false;
                // The instrument reports averaging as a power-of-two exponent; with code 4, 2^4 =
                // 16 matches an average of 16. If the query fails, the two do not match and the
                // value is sent anyway.
                if (instrument.GetAveraging(out averagingCode))
                {
                    if ((int)Math.Pow(2, averagingCode) == _average)
                        avgmatch = true;

                }
                //Only send this up if it is different than the current instrument value
                if (!avgmatch)
                {
                    // Bypasses the command layer, and the 2000 ms pause gives the instrument time
                    // to apply the change before streaming starts.
                    link.Write("avgexp " + DataAverageInExponent(_average).ToString() + RemoteCommands.TERMINATOR, true);
                    Thread.Sleep(2000);
                }
                           
                // We want total time to be from 0 to total time
                _elapsedTime.Value = 0;
                _elapsedTime.Value = 0;
                // Normal runs last the step time from GetTotalStepTime; in burst mode the clamped
                // Duration is used instead, and the instrument is told which mode applies.
                var totalTime = GetTotalStepTime();
                var elapsedTime = _elapsedTime.Clone() as TimeObservable;
                if (BurstMode)
                {
                    totalTime = _duration;
                }
                instrument.BurstMode = BurstMode;
                // The finally block sends the stop command even when data processing throws, so
                // the stream does not keep running; the outer catch then shows the error.
                try
                {
                    SendStartExptCommand(instrument);
                    // Start streaming incoming data from the embedded instrument
                
                    CommonDataProcessing(instrument,elapsedTime,totalTime,worker,WaveType.eFreeRun);
                }
                finally
                {
                    SendStopExptCommand(instrument);
                }
            }
            catch (Exception e)
            {
                Utils.Message(e.Message, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Four user-selectable measured channels are registered (potential, current, time,
        /// temperature) and four hidden voltage channels (S_AUX and AUX1 to AUX3), followed by the
        /// state observables.
        /// </summary>
        public override void RegisterObservables(LabProject project)
        {
            base.RegisterObservables(project);
            base.RegisterObservable(new ECObservableInfo(ObservableState.UserSelectable, ObservableTag.E,
                ObservableType.Voltage, VoltageUnits.mV, typeof(Double), AxisType.VERTICAL_AXIS, ObservableInfoType.Measured,"",true,true));
            base.RegisterObservable(new ECObservableInfo(ObservableState.UserSelectable, ObservableTag.I,
               ObservableType.Current, CurrentUnits.mA, typeof(Double), AxisType.XAxis, ObservableInfoType.Measured, "", true, true));
            base.RegisterObservable(new ECObservableInfo(ObservableState.UserSelectable, ObservableTag.T,
               ObservableType.Time, TimeUnits.usec, typeof(Double), AxisType.HORIZONTAL_AXIS, ObservableInfoType.Measured, "", true, true));
            base.RegisterObservable(new ECObservableInfo(ObservableState.UserSelectable, ObservableTag.TEMP,
               ObservableType.Temperature, TemperatureUnits.celcius, typeof(Double), AxisType.VERTICAL_AXIS, ObservableInfoType.Measured, "", true, true));
            //State Observables
            base.RegisterObservable(new ECObservableInfo(ObservableState.Hidden, ObservableTag.S_AUX,
             ObservableType.Voltage, VoltageUnits.mV, typeof(Double), AxisType.VERTICAL_AXIS, ObservableInfoType.Measured, "", true, true));
            base.RegisterObservable(new ECObservableInfo(ObservableState.Hidden, ObservableTag.AUX1,
             ObservableType.Voltage, VoltageUnits.mV, typeof(Double), AxisType.VERTICAL_AXIS, ObservableInfoType.Measured, "", true, true));
            base.RegisterObservable(new ECObservableInfo(ObservableState.Hidden, ObservableTag.AUX2,
             ObservableType.Voltage, VoltageUnits.mV, typeof(Double), AxisType.VERTICAL_AXIS, ObservableInfoType.Measured, "", true, true));
            base.RegisterObservable(new ECObservableInfo(ObservableState.Hidden, ObservableTag.AUX3,
            ObservableType.Voltage, VoltageUnits.mV, typeof(Double), AxisType.VERTICAL_AXIS, ObservableInfoType.Measured, "", true, true));
            RegisterStateObservables();
        }

        /// <summary>
        /// All registered observables are cleared, whichever project is passed in.
        /// </summary>
        public override void UnregisterObservables(LabProject project)
        {           
            base.ClearObservables();
        }
        #endregion
    }
}
