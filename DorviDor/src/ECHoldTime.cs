/*
 * Timed-hold experiment that holds the cell at potential E1 (potentiostatic) or current I1
 * (galvanostatic) for interval T1, or without end when infinite hold is set. The feedback mode in
 * the instrument settings picks which of E1 or I1 is shown, checked and sent. Run validates the
 * parameters, then brackets data processing between SendStartExptCommand, which builds and sends
 * the ramp commands, and SendStopExptCommand. With a virtual link, Run hands off to VirtualRun,
 * and CalculateVirtualForm supplies the expected waveform over time. T1, E1 and I1 are saved and
 * restored through serialization.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.ComponentModel;
using System.Runtime.Serialization;
using ECUtilLib;
using NORRELIXInstrumentPool;
using DorviDor;
#endregion

namespace DorviDor
{
    [Serializable]
    public class ECHoldTime : ECBuiltinExpt, IDataErrorInfo
    {
        #region Class Private Members
        /// <summary>
        /// Defaults: a 2 s hold at 0.5 V, or at 500 uA in galvanostatic mode.
        /// </summary>
        private TimeObservable _T1 = new TimeObservable(2.0, TimeUnits.sec);
        private VoltageObservable _E1 = new VoltageObservable(0.5, VoltageUnits.V);               
        private CurrentObservable _I1 = new CurrentObservable(500.0, CurrentUnits.uA);
        private bool _bInfiniteHold;
        #endregion

        [Description("Enable/Disable Infinite hold"), DisplayName("Infinite Hold"),
        Category("EC Parameters"), RefreshProperties(RefreshProperties.All)]
        public bool bInfiniteHold
        {
            get { return _bInfiniteHold; }
            // An infinite hold has no interval, so T1 is hidden from the property grid while this
            // is true and shown again when it is cleared.
            set
            {
                _bInfiniteHold = value;
                AttributeHelper.SetBrowsable(this, "T1", !value);
            }
        }

        #region IDataErrorInfo Members
        string IDataErrorInfo.Error
        {
            get { return null; }
        }

        /// <summary>
        /// The grid asks for errors per property; only I1 is checked, and any other name reports no
        /// error.
        /// </summary>
        string IDataErrorInfo.this[string columnName]
        {
            get
            {
                string str = String.Empty;
                if (columnName == "I1" && !CheckParameterValidity(I1, "I1", out str))
                {
                    return str;
                }
                return null;
            }
        }
        #endregion

        #region Constructor
        public ECHoldTime()
        {
            _title = "Hold Time Experiment";
            CommonInit();
        }

        /// <summary>
        /// Fields are restored before CommonInit, because CommonInit applies the feedback mode and
        /// recomputes parameters from them.
        /// </summary>
        protected ECHoldTime(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            _T1 = (TimeObservable)info.GetValue("T1", typeof(TimeObservable));
            _E1 = (VoltageObservable)info.GetValue("E1", typeof(VoltageObservable));            
            _I1 = (CurrentObservable)info.GetValue("I1", typeof(CurrentObservable));
            CommonInit();
        }
        #endregion

        #region Class Overrides
        /// <summary>
        /// Only "I1" is recognized: it is valid when the instrument's current range accepts it. Any
        /// other name returns false with an empty message.
        /// </summary>
        public override bool CheckParameterValidity(object param, string paramName, out string str)
        {
            str = String.Empty;
            if (paramName == "I1")
            {
                if (!InstrumentSettings.CheckCurrentRange((CurrentObservable)param))
                {
                    str = paramName + " is not in the current range";
                    return false;
                }
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// With no feedback, everything passes; in galvanostatic mode I1 is checked and its message
        /// is collected, one per line; potentiostatic mode adds no checks here.
        /// </summary>
        public override bool CheckParametersValidity(out String param)
        {
            var isValid = true;
            
            bool ret;
            param = String.Empty;
            var str = String.Empty;
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eNoFeedback)
            {
                return true;
            }                      
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode)
            {
                if (!(ret = CheckParameterValidity(I1, "I1", out str)))
                {
                    isValid = false;
                    param += str + "\n";
                }
            }
            return isValid;
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);            
            info.AddValue("T1", _T1);
            info.AddValue("E1", _E1);            
            info.AddValue("I1", _I1);
        }

        /// <summary>
        /// Hidden and read-only in the grid; the hold length is set through T1.
        /// </summary>
        [Browsable(false), DisplayName("T1(Settle Time)"),
        Description("The cell settle time during which the cell is rest at the rest potential (Potentiostatic) or offset current (Galvanostatic)."),
        Category("EC Parameters"), ReadOnly(true), RefreshProperties(RefreshProperties.All)]
        public override TimeObservable SettleTime
        {
            get { return _settle; }
            set { _settle = value; }
        }
        /// <summary>
        /// Registers calculated potential and current observables for the virtual waveform, sets
        /// the short name, then applies the current feedback mode so the right parameter shows in
        /// the grid.
        /// </summary>
        protected override void CommonInit()
        {
            base.CommonInit();
            var calcPotentialInfo = new CalculatedFormObservableInfo(ObservableState.UserSelectable,
                                                         ObservableTag.CALC_E,
                                                         ObservableType.Voltage,
                                                         VoltageUnits.V,
                                                         typeof (double),
                                                         AxisType.HORIZONTAL_AXIS,
                                                         ObservableInfoType.Calculated,
                                                         "Calculated Potential",
                                                         true,
                                                         true
                                                         );
            RegisterObservable(calcPotentialInfo);
            var calcCurrentInfo = new CalculatedFormObservableInfo(ObservableState.UserSelectable,
                                             ObservableTag.CALC_I,
                                             ObservableType.Current,
                                             CurrentUnits.A,
                                             typeof(double),
                                             AxisType.HORIZONTAL_AXIS,
                                             ObservableInfoType.Calculated,
                                             "Calculated Current",
                                             true,
                                             true
                                             );
            RegisterObservable(calcCurrentInfo);
            _shortName = "timedhold";
            UpdateFeedbackMode(_instrumentSettings.ControlLoopSettings.feedbacktype);
        }
        public override string ToString()
        {
            return "Timed Hold Potential";
        }
        [Description("Time Hold Interval interval"), DisplayName("T1 Interval"),
        Browsable(true), Category("EC Parameters"), RefreshProperties(RefreshProperties.All)]
        public TimeObservable T1
        {
            get { return _T1; }
            set { _T1 = value; UpdateParameters(); }
        }

        /// <summary>
        /// I1 is shown only in galvanostatic mode and E1 only in potentiostatic mode; with no
        /// feedback both are hidden. Parameters are recomputed after the base update.
        /// </summary>
        public override void UpdateFeedbackMode(eFeedbackType feedbackType)
        {
            
           //Set the propertyGrid enable/disable depnding on the type of experiment
            AttributeHelper.SetBrowsable(this, "I1", feedbackType == eFeedbackType.eGalvanostatMode); 
            AttributeHelper.SetBrowsable(this, "E1", feedbackType == eFeedbackType.ePotentiostatMode);
            base.UpdateFeedbackMode(feedbackType);
            UpdateParameters();
        }

        [Description("The timed hold Potential"), DisplayName("E1 Potential"),
        Browsable(true),
        Category("EC Parameters")]
        public VoltageObservable E1
        {
            
            get { return _E1; }
            // The new value goes to SetVoltageLimits with the current E1; when that returns false
            // the user sees a message with E1 as it reads after the call.
            set
            {
                if (!InstrumentSettings.SetVoltageLimits(value, E1))
                {
                    var str = value.ToString() + " is out of voltage ranges.  Automatically limited it to " + E1.ToString();
                    Utils.Message(str);
                }
                UpdateParameters();
                
            }
        }
        [Description("The timed hold Current"), DisplayName("I1 Current"),
        Browsable(false),
        Category("EC Parameters")]
        public CurrentObservable I1
        {
            get { return _I1; }
            // An in-range value is stored directly; otherwise SetCurrentLimits gets the value and
            // the current I1, and the message shows I1 after that call.
            set
            {
                if (InstrumentSettings.CheckCurrentRange(value))
                    _I1 = value;
                else
                {
                    InstrumentSettings.SetCurrentLimits(value, I1);
                    var str = value.ToString() + " is not in the current range. Automatically limited it to " + I1.ToString();
                    Utils.Message(str);
                }
                UpdateParameters();
            }
        }
        /// <summary>
        /// The step time is T1 alone, in milliseconds; a 2 s T1 gives 2000 ms.
        /// </summary>
        public override TimeObservable GetTotalStepTime()
        {            
            return new TimeObservable(_T1.getValue(TimeUnits.msec), TimeUnits.msec);
        }

        protected override void SendStartExptCommand(LabInstrument instrument)
        {
            var sb = new StringBuilder();

            // The range index is sent one-based, so index 0 goes out as 1.
            sb.Append(RemoteCommands.IRANGE((ushort)(InstrumentSettings.currentRangeIndex + 1)));
            sb.Append("CEENAB 0");
            sb.Append(RemoteCommands.DELIMITER);
            sb.Append(RemoteCommands.DELIMITER);
            sb.Append(RemoteCommands.RAMPRS);
            sb.Append(RemoteCommands.DELIMITER);

            double val = 0.0;
            
           

            // Potentiostatic mode sends E1 in mV, rounded. Otherwise the current is scaled to the
            // instrument maximum: 0.5 mA with a maximum of 10 gives 0.5 * 2000 / 10 = 100.
            if (InstrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
            {
                val = Utils.getRoundValue(E1.getValue(VoltageUnits.mV));
            }
            else
            {
                double maxcurrent = InstrumentSettings.GetMaxCurrent();
                double maxcurrentrate = InstrumentSettings.GetMaxCurrentRate();

                val = Utils.getRoundValue((I1.getValue(CurrentUnits.mA) * 2000.0) / maxcurrent);
            }

            // T1 is sent in 100 us ticks, rounded to the nearest: 2 s = 2,000,000 us gives 20000.
            int lengthoftime = (int)(T1.getValue(TimeUnits.usec) / 100.0 + 0.5);

            sb.Append(RemoteCommands.RAMPPT + " 0 " + val.ToString());
            sb.Append(RemoteCommands.DELIMITER);
            sb.Append(RemoteCommands.RAMPDT + " 0 " + lengthoftime.ToString());
            sb.Append(RemoteCommands.DELIMITER);


            // The setup string is sent first, then the ramp is initialized as infinite or timed
            // hold, then the base start runs, and only then is the ramp start command issued with
            // the matching argument.
            SendAll(instrument, sb.ToString(), true);

            if (_bInfiniteHold)
            {
                RunRampInit(instrument, RemoteCommands.INFHOLD);
            }
            else
            {
                RunRampInit(instrument, RemoteCommands.TIMEDHOLD);
            }

            base.SendStartExptCommand(instrument);

            sb.Clear();
            if (_bInfiniteHold)
            {
               sb.Append(RemoteCommands.RAMPST + " 2");
            }
            else
            {
                sb.Append(RemoteCommands.RAMPST + " 3");
            }
            sb.Append(RemoteCommands.TERMINATOR);

            instrument.RunCommand(sb.ToString(), false, 0, 3000);
        }

        protected override void SendStopExptCommand(LabInstrument instrument)
        {
            // PLINIT is sent before the base stop command.
            instrument.RunCommand(RemoteCommands.PLINIT, false,0,3000);            
            base.SendStopExptCommand(instrument);
        }

        protected override void Run(List<LabInstrument> instrumentList, LabControl parentCtl, BackgroundWorker worker)
        {
            try
            {
                // The first ECInstrument in the list is used; without one, or without an active
                // link, nothing runs.
                ECInstrument instrument=null;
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
                else if (link is ECVirtualLink)
                {
                    // A virtual link skips parameter checks and instrument commands; the run is
                    // simulated instead.
                    var ecLink = (ECVirtualLink)link;
                    VirtualRun(ecLink, instrumentList, parentCtl, worker);
                    return;                   
                }
                string str;
                // Invalid parameters are reported and the run stops before anything is sent to the
                // instrument.
                if (!CheckParametersValidity(out str))
                {
                    Utils.Message(str);
                    return;
                }
                base.Run(instrumentList, parentCtl, worker);
                ClearData();
                var totalTime = GetTotalStepTime();
                // Burst mode replaces the step time with Duration; the instrument's burst flag is
                // turned off again unless _bClippedTime is set.
                if (BurstMode)
                    totalTime = _duration;
                instrument.BurstMode = BurstMode;
                if(!_bClippedTime)
                    instrument.BurstMode = false;
                var elapsedTime = _elapsedTime.Clone() as TimeObservable;
                // The finally block sends the stop commands even if data processing throws; the
                // outer catch then shows the error.
                try
                {
                    SendStartExptCommand(instrument);
                    CommonDataProcessing(instrument, elapsedTime,totalTime, worker, WaveType.eRamp);
                }
                finally
                {
                    SendStopExptCommand(instrument);
                }
            }
            catch(Exception exc)
            {
                Utils.Message(exc.Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// dTime is compared with values in microseconds. The form is zero before the settle time,
        /// equals the magnitude from settle time through settle + T1 inclusive, and is zero after.
        /// Example: settle 1 s, T1 2 s, E1 0.5 V gives 500 mV from 1,000,000 to 3,000,000 us.
        /// </summary>
        public override StandardObservable CalculateVirtualForm(eFeedbackType etype, double dTime)
        {
            StandardObservable calculatedObservable = null;
            double magnititude = 0.0;
            if (etype == eFeedbackType.ePotentiostatMode)
            {
                calculatedObservable = new VoltageObservable();
                calculatedObservable.Unit = VoltageUnits.mV;
                magnititude = E1.getValue(VoltageUnits.mV);
            }
            else if (eFeedbackType.eGalvanostatMode == etype)
            {
                calculatedObservable = new CurrentObservable();
                calculatedObservable.Unit = CurrentUnits.mA;
                magnititude = I1.getValue(CurrentUnits.mA);
            }

            var settleTime = _settle.getValue(TimeUnits.usec);
            var holdIntervalT1 = _T1.getValue(TimeUnits.usec);
            var timeds = holdIntervalT1;
            calculatedObservable.Value = 0.0;

            var normalizedTime = (dTime - settleTime) / timeds;

            if (dTime < settleTime)
            {
                calculatedObservable.Value = 0.0;
            }
            else if ((dTime >= settleTime) && (dTime <= settleTime + holdIntervalT1))
            {
                calculatedObservable.Value = magnititude;
            }
            else
            {
                calculatedObservable.Value = 0.0;
            }
            return calculatedObservable;
        }

        #endregion
    }
}
