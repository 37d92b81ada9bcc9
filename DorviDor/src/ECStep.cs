/*
 * Defines a step pulse experiment that drives the cell between two levels: E1 and E2 in
 * potentiostatic mode, or I1 and I2 in galvanostatic mode. Each level is held for T1 and T2, and
 * the pair repeats Steps times after a settle period. GetObjectData writes the parameters and the
 * serialization constructor reads them back under the same keys. Both construction paths end in
 * CommonInit, which registers calculated observables and shows only the active mode's properties.
 * Run validates, then either hands off to a virtual run or sends the pulse setup, processes data
 * and always sends the stop command.
 */
using System;
using System.Collections.Generic;
using System.Text;
using NORRELIXInstrumentPool;
using System.ComponentModel;
using ECUtilLib;
using System.Windows.Forms;

namespace DorviDor
{
    [Serializable]
    public class ECStep : ECBuiltinExpt, IDataErrorInfo
    {
        #region private members
        private TimeObservable _T1 = new TimeObservable(2, TimeUnits.sec);
        private TimeObservable _T2 = new TimeObservable(3, TimeUnits.sec);
        private VoltageObservable _E1 = new VoltageObservable(0.5, VoltageUnits.V);
        private CurrentObservable _I1 = new CurrentObservable(0.1, CurrentUnits.A);
        private VoltageObservable _E2 = new VoltageObservable(1, VoltageUnits.V);
        private CurrentObservable _I2 = new CurrentObservable(0.1, CurrentUnits.A);
        /// <summary>
        /// Kept at 1 or more: the Steps setter ignores zero, and deserialization falls back to 1
        /// when the key is absent.
        /// </summary>
        private uint _nsteps = 1;
        #endregion

        #region IDataErrorInfo
        string IDataErrorInfo.Error
        {
            // No object-level error is reported; validation is per property through the indexer
            // below.
            get { return null; }
        }

        string IDataErrorInfo.this[string columnName]
        {
            get
            {
                // Only the I1 and I2 columns are checked. Any other column, or a current within
                // range, returns null, which means no error.
                string str = string.Empty;
                if (columnName == "I1" && !CheckParameterValidity(I1, "I1", out str))
                {
                    return str;
                }
                if (columnName == "I2" && !CheckParameterValidity(I2, "I2", out str))
                {
                    return str;
                }
                return null;
            }
        }
        #endregion

        #region Construction
        public ECStep()
        {
            _title = "Step Pulse Experiment";
            this.CommonInit();
        }

        /// <summary>
        /// A file saved without the step count loads with the default of 1.
        /// </summary>
        protected ECStep(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
            this._T1 = (TimeObservable)info.GetValue("T1", typeof(TimeObservable));
            this._T2 = (TimeObservable)info.GetValue("T2", typeof(TimeObservable));
            this._E1 = (VoltageObservable)info.GetValue("E1", typeof(VoltageObservable));
            this._E2 = (VoltageObservable)info.GetValue("E2", typeof(VoltageObservable));
            this._I1 = (CurrentObservable)info.GetValue("I1", typeof(CurrentObservable));
            this._I2 = (CurrentObservable)info.GetValue("I2", typeof(CurrentObservable));
            try
            {
                this._nsteps = info.GetUInt32("Steps");
            }
            catch (System.Runtime.Serialization.SerializationException)
            {
                this._nsteps = 1;
            }
            // CommonInit runs after the fields are restored, re-registering the calculated
            // observables and re-applying the feedback-mode visibility, neither of which
            // GetObjectData writes.
            this.CommonInit();
        }

        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            // Base data is written first, then the six observables and the step count under the
            // keys the serialization constructor reads.
            base.GetObjectData(info, context);
            info.AddValue("T1", this._T1);
            info.AddValue("T2", this._T2);
            info.AddValue("E1", this._E1);
            info.AddValue("E2", this._E2);
            info.AddValue("I1", this._I1);
            info.AddValue("I2", this._I2);
            info.AddValue("Steps", this._nsteps);
        }
        #endregion

        /// <summary>
        /// Hidden from the property grid and read-only there; the stored value is still used by
        /// GetTotalStepTime and CalculateVirtualForm.
        /// </summary>
        [ReadOnly(true)]
        [DisplayName("T2(Settle Time)"), Description("The cell settle time during which the cell is rest at the rest potential (Potentiostatic) or offset current (Galvanostatic)."), Category("EC Parameters"), RefreshProperties(RefreshProperties.All), Browsable(false)]
        public override TimeObservable SettleTime
        {
            set
            {
                this._settle = value; // _settle's unit is msec
            }
            get
            {
                return _settle;
            }

        }

        public override Boolean CheckParameterValidity(Object param, string paramName, out string str)
        {
            str = string.Empty;
            // I1 and I2 share the same range check against the instrument settings, and the
            // message is built from the name, for example "I1 is not in the current range".
            if (paramName == "I1")
            {
                if (InstrumentSettings.CheckCurrentRange((CurrentObservable)param))
                {
                    return true;
                }
                else
                {
                    str = paramName + " is not in the current range";
                    return false;
                }

            }
            else if (paramName == "I2")
            {
                if (InstrumentSettings.CheckCurrentRange((CurrentObservable)param))
                {
                    return true;
                }
                else
                {
                    str = paramName + " is not in the current range";
                    return false;
                }
            }
            // Any other name returns false with an empty message, so callers pass only I1 or I2;
            // param must be a CurrentObservable or the cast throws.
            return false;
        }

        public override Boolean CheckParametersValidity(out string param)
        {
            Boolean ret = true;
            param = string.Empty;
            string str = string.Empty;
            // In potentiostatic mode nothing is checked here, because E1 and E2 go through
            // SetVoltageLimits in their setters instead.
            if (this._instrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
            {
                return true;
            }

            else if (this._instrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.eGalvanostatMode)
            {
                // Both currents are checked even if the first fails. The message then lists every
                // failure, each ending in a newline, giving two lines when both are out of range.
                if (!(CheckParameterValidity(this._I1, "I1", out str)))
                {
                    ret = false;
                    param += str + "\n";
                }

                if (!CheckParameterValidity(this._I2, "I2", out str))
                {
                    ret = false;
                    param += str + "\n";
                }
            }


            // Feedback types other than the two handled modes fall through and report valid.
            return ret;
        }

    #region protected overriden functions

        protected override void CommonInit()
        {
            // Base initialization comes first. Then calculated potential (V) and current (A)
            // observables are registered, flagged by the inline notes for multiple channels and a
            // shared axis.
            base.CommonInit();
            CalculatedFormObservableInfo eObsInfo = new CalculatedFormObservableInfo(ObservableState.UserSelectable,
                ObservableTag.CALC_E,
                ObservableType.Voltage,
                VoltageUnits.V,
                typeof(double),
                AxisType.None,
                ObservableInfoType.Calculated,
                "Calculated Potential",
                true,//multiple channel
                true);//shareaxis
            base.RegisterObservable(eObsInfo);

            CalculatedFormObservableInfo iObsInfo = new CalculatedFormObservableInfo(ObservableState.UserSelectable,
                ObservableTag.CALC_I,
                ObservableType.Current,
                CurrentUnits.A,
                typeof(double),
                AxisType.None,
                ObservableInfoType.Calculated,
                "Calculated Current",
                true,//multiple channel
                true);//shareaxis
            base.RegisterObservable(iObsInfo);
            this._shortName = "step";
            this.UpdateFeedbackMode(this._instrumentSettings.ControlLoopSettings.feedbacktype);

        }
        public override string ToString()
        {
            return "Step Potential";
        }

        public override void UpdateFeedbackMode(eFeedbackType feedbackType)
        {
            // Each pair is browsable only in its own mode, so under any other feedback type all
            // four are hidden.
            AttributeHelper.SetBrowsable(this, "I1", feedbackType == eFeedbackType.eGalvanostatMode);
            AttributeHelper.SetBrowsable(this, "I2", feedbackType == eFeedbackType.eGalvanostatMode);
            AttributeHelper.SetBrowsable(this, "E1", feedbackType == eFeedbackType.ePotentiostatMode);
            AttributeHelper.SetBrowsable(this, "E2", feedbackType == eFeedbackType.ePotentiostatMode);


            base.UpdateFeedbackMode(feedbackType);
            this.UpdateParameters();

        }
    #endregion

    #region public members
    [Description("The number of steps to perform."), RefreshProperties(RefreshProperties.All), Category("EC Parameters"), Browsable(false)]
        public uint Steps
        {
            get
            {
                return this._nsteps;
            }
            set
            {
                // Zero is ignored without a message and the previous count stays, so
                // UpdateParameters is not called either.
                if (value > 0)
                {
                    this._nsteps = value;
                    this.UpdateParameters();
                }
            }
        }

        [DisplayName("T1 Interval"), Category("EC Parameters"), RefreshProperties(RefreshProperties.All), Description("T1 interval")]
        public new TimeObservable T1
        {
            get
            {
                return _T1;
            }
            set
            {
                // No range check is applied to T1 or T2; any value is stored and UpdateParameters
                // is called.
                this._T1 = value;
                this.UpdateParameters();
            }
        }

        [DisplayName("T2 Interval"), RefreshProperties(RefreshProperties.All), Category("EC Parameters"), Description("T2 interval")]
        public new TimeObservable T2
        {
            get
            {
                return _T2;
            }
            set
            {
                this._T2 = value;
                this.UpdateParameters();
            }
        }

        [Category("EC Parameters"), DisplayName("E1 Potential")]
        [Description("E1 Potential")]
        [Browsable(true)]
        public VoltageObservable E1
        {
            set
            {
                // This setter never stores the value itself. It passes the value and the current
                // E1 object to InstrumentSettings.SetVoltageLimits, and on a false result it shows
                // a warning quoting the requested value and E1 as it reads afterwards.
                if (!InstrumentSettings.SetVoltageLimits(value, this.E1))
                {
                    string warning = value.ToString() + " is out of voltage ranges.  Automatically limited it to " + this.E1.ToString();
                    Utils.Message(warning);
                }

            }
            get
            {
                return _E1;
            }
        }
        [Category("EC Parameters"), DisplayName("E2 Potential")]
        [Description("E2 Potential")]
        [Browsable(true), RefreshProperties(RefreshProperties.All)]
        public VoltageObservable E2
        {
            set
            {
                if (!InstrumentSettings.SetVoltageLimits(value, this.E2))
                {
                    string warning = value.ToString() + " is out of voltage ranges.  Automatically limited it to " + this.E2.ToString();
                    Utils.Message(warning);
                }
            }
            get
            {
                return _E2;
            }
        }

        [Browsable(false), DisplayName("I1 Current"), Category("EC Parameters"), Description("I1 Current"), RefreshProperties(RefreshProperties.All)]
        public CurrentObservable I1
        {
            set
            {
                // An out-of-range current is rejected: the old value is kept, UpdateParameters is
                // not called and a message is shown.
                if (InstrumentSettings.CheckCurrentRange(value))
                {
                    this._I1 = value;
                    this.UpdateParameters();
                }
                else
                {
                    string warning = value.Value.ToString() + value.Unit.ToString() + " is not in the current range";
                    Utils.Message(warning);
                }
            }
            get
            {
                return _I1;
            }
        }

        [Browsable(false), RefreshProperties(RefreshProperties.All), DisplayName("I2 Current"), Category("EC Parameters"), Description("I2 Current")]
        public CurrentObservable I2
        {
            set
            {
                if (InstrumentSettings.CheckCurrentRange(value))
                {
                    this._I2 = value;
                    this.UpdateParameters();
                }
                else
                {
                    string warning = value.Value.ToString() + value.Unit.ToString() + " is not in the current range";
                    Utils.Message(warning);
                }
            }
            get
            {
                return _I2;
            }
        }


        #endregion

        #region public override functions
        public override TimeObservable GetTotalStepTime()
        {
            // Both intervals are converted to msec before summing. With T1 of 2 s and T2 of 3 s a
            // step is 5000 msec; with 3 steps and a 1000 msec settle the total is 5000 × 3 + 1000
            // = 16000 msec.
            double step = this._T1.getValue(TimeUnits.msec) + this._T2.getValue(TimeUnits.msec);
            return new TimeObservable(step * this._nsteps + this._settle.getValue(TimeUnits.msec), TimeUnits.msec);
        }

        /// <summary>
        /// send out the experiment parameters to the ECM
        /// </summary>
        /// <param name="instrument"></param>
        protected override void SendStartExptCommand(LabInstrument instrument)
        {

            StringBuilder sb = new StringBuilder();
            // The current range index is sent one-based, so index 0 goes out as 1.
            sb.Append(RemoteCommands.IRANGE((ushort)(this.InstrumentSettings.currentRangeIndex + 1)));
            sb.Append("CEENAB 0");
            sb.Append(RemoteCommands.DELIMITER);
            //There is no need to initialize CLAMP in ihrd mode since it was done in the firmware init
            sb.Append("PLINIT");
            sb.Append(RemoteCommands.DELIMITER);
            sb.Append("PLSTOP");
            sb.Append(RemoteCommands.DELIMITER);
            sb.Append("PSTEPS 0");
            sb.Append(RemoteCommands.DELIMITER);
            sb.Append("PPOINT 1");
            sb.Append(RemoteCommands.DELIMITER);

            // p1 and p2 hold the two levels as integers: millivolts in potentiostatic mode,
            // otherwise a current scaled against the instrument maximum.
            int p1 = 0;
            int p2 = 0;

            if (this._instrumentSettings.ControlLoopSettings.feedbacktype == eFeedbackType.ePotentiostatMode)
            {
                // The int cast truncates toward zero, so 0.5 V becomes 500 and 1.2345 V becomes
                // 1234.
                p1 = (int)this._E1.getValue(VoltageUnits.mV);
                p2 = (int)this._E2.getValue(VoltageUnits.mV);
            }
            else
            {
                double maxcurrent = InstrumentSettings.GetMaxCurrent();
                // Currents are scaled so that a value equal to GetMaxCurrent maps to 2000. With I1
                // at 100 mA and a maximum of 200, p1 is round(100 × 2000 / 200) = 1000.
                p1 = Utils.getRoundValue(this._I1.getValue(CurrentUnits.mA) * 2000 / maxcurrent);
                p2 = Utils.getRoundValue(this._I2.getValue(CurrentUnits.mA) * 2000 / maxcurrent);
            }

            sb.Append(RemoteCommands.PLIMIT(1));
            sb.Append(RemoteCommands.DELIMITER);
            // Slot 0 carries p1 and slot 1 carries p2, the same slot numbers that pair with T1 and
            // T2 in the hold-time commands below.
            sb.Append(RemoteCommands.PDATAP(0, p1));
            sb.Append(RemoteCommands.DELIMITER);

            sb.Append(RemoteCommands.PDATAP(1, p2));
            sb.Append(RemoteCommands.DELIMITER);

            sb.Append("PINCRM 0 1 1");
            sb.Append(RemoteCommands.DELIMITER);
            sb.Append("PINCRM 1 1 1");

            sb.Append(RemoteCommands.DELIMITER);

            // Hold times are sent in units of 4 microseconds. T1 of 2 s is 2,000,000 µs and is
            // sent as 500,000, and the uint cast drops any fraction.
            sb.Append(RemoteCommands.PHOLDT(0, (uint)(_T1.getValue(TimeUnits.usec) / 4)));
            sb.Append(RemoteCommands.DELIMITER);
            sb.Append(RemoteCommands.PHOLDT(1, (uint)(_T2.getValue(TimeUnits.usec) / 4)));
            sb.Append(RemoteCommands.DELIMITER);
            sb.Append(RemoteCommands.DELIMITER);

            sb.Append("PLENDM 1");
            sb.Append(RemoteCommands.TERMINATOR);

            // The whole setup string goes out in one send. RunPulseInit and the base start then
            // run, and only after them is the pulse start sent on its own.
            this.SendAll(instrument, sb.ToString(), true);
            this.RunPulseInit(instrument);
            base.SendStartExptCommand(instrument);
            sb.Clear();
            sb.Append(RemoteCommands.PSTART + " 0");//We need to start pulse data to make sure pData loaded
            sb.Append(RemoteCommands.TERMINATOR);
            instrument.RunCommand(sb.ToString(), false, 0, 3000);
        }

        protected override void SendStopExptCommand(LabInstrument instrument)
        {
            // PLINIT is sent before the base stop. Run calls this from a finally block, so it runs
            // even when data processing throws.
            instrument.RunCommand(RemoteCommands.PLINIT,
                                    false, 0, 3000);

            base.SendStopExptCommand(instrument);
        }

        protected override void Run(List<LabInstrument> instrumentList, LabControl parentCtl, BackgroundWorker worker)
        {
            try
            {
                ECInstrument eci = null;
                // The first ECInstrument in the list is used, and any later ones are ignored.
                foreach (ILabInstrument li in instrumentList)
                {
                    if (li is ECInstrument)
                    {
                        eci = (ECInstrument)li;
                        break;
                    }
                }
                string err = string.Empty;

                // Validation runs before the instrument checks, so invalid currents are reported
                // even when no instrument is present; a missing instrument or link then returns
                // silently.
                if (!CheckParametersValidity(out err))
                {
                    Utils.Message(err);
                    return;
                }

                if (eci == null)
                    return;
                ComLink activelink = eci.ActiveLink;
                if (activelink == null)
                    return;

                // A virtual link takes a separate path and returns before base.Run, ClearData or
                // any command is sent.
                if (activelink is ECVirtualLink)
                {
                    ECVirtualLink link = (ECVirtualLink)activelink;
                    this.VirtualRun(link, instrumentList, parentCtl, worker);
                    return;
                }

                base.Run(instrumentList, parentCtl, worker);
                this.ClearData();

                TimeObservable totaltime = GetTotalStepTime();

                // The start time is a clone so that later changes to _elapsedTime cannot
                // affect this run.
                TimeObservable startTime = _elapsedTime.Clone() as TimeObservable;
                // In burst mode the run length is the configured duration instead of the
                // step-derived total.
                if (this.BurstMode)
                {
                    totaltime = this._duration;
                }

                eci.BurstMode = this.BurstMode;
                // The instrument runs in burst mode only when both BurstMode and _bClippedTime are
                // set.
                if (!_bClippedTime)
                {
                    eci.BurstMode = false;
                }
                try
                {
                    this.SendStartExptCommand(eci);

                    this.CommonDataProcessing(eci, startTime, totaltime, worker, WaveType.ePulse);
                }
                finally
                {
                    this.SendStopExptCommand(eci);
                }

            }
            catch (Exception ex)
            {
                // Any exception, including one from the stop command in the finally block, ends
                // the run with an error box and is not rethrown.
                Utils.Message(ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }



        protected Boolean PostProcessing(BackgroundWorker worker)
        {
            // Always reports success and does no processing.
            return true;
        }

        public override StandardObservable CalculateVirtualForm(eFeedbackType etype, double dTime)
        {
            StandardObservable s = new StandardObservable();

            // All times here are in microseconds, so dTime must be in microseconds too; levels are
            // in mV or mA depending on the mode.
            double settletime = _settle.getValue(TimeUnits.usec);
            double vT1 = _T1.getValue(TimeUnits.usec);
            double vT2 = _T2.getValue(TimeUnits.usec);
            double v1 = 0; double v2 = 0;

            // Any other feedback type leaves s a plain StandardObservable whose value ends up 0,
            // since v1 and v2 stay 0.
            if (etype == eFeedbackType.ePotentiostatMode)
            {
                s = new VoltageObservable();
                s.Unit = VoltageUnits.mV;
                v1 = _E1.getValue(VoltageUnits.mV);
                v2 = _E2.getValue(VoltageUnits.mV);
            }
            else if (eFeedbackType.eGalvanostatMode == etype)
            {
                s = new CurrentObservable();
                s.Unit = CurrentUnits.mA;
                v1 = _I1.getValue(CurrentUnits.mA);
                v2 = _I2.getValue(CurrentUnits.mA);
            }

            double step = vT1 + vT2;
            s.Value = 0;
            // index is the whole number of steps elapsed since the settle period. With a 1 s
            // settle, T1 of 2 s, T2 of 3 s (a step of 5,000,000 µs) and one step, dTime 2,500,000
            // gives index 0 and v1. dTime 4,000,000 gives index 0 and v2, and dTime 7,000,000
            // gives index 1 and 0.
            int index = (int)((dTime - settletime) / step);

            if ((dTime < settletime))
            {
                s.Value = 0;
            }
            // For every T1 + T2, add 1 in step
            else if (index < _nsteps && (dTime >= settletime + (index * step)) && (dTime <= (settletime + (index * step)) + vT1))
            {
                // The boundary at settle + index × step + T1 still counts as the first level, and
                // the second level starts just after it.
                s.Value = v1;
            }
            else if ((index < _nsteps) && (dTime > (settletime + (index * step)) + vT1) && ((dTime <= settletime + ((index + 1) * step))))
            {
                s.Value = v2;
            }
            // Once every step has passed, index reaches _nsteps and the value stays 0.
            return s;
        }
    #endregion

    }
}
