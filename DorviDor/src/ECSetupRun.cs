/*
 * Runs a setup step that prepares the first EC instrument in the list. It stops binary streaming,
 * drains the link, and sets the instrument's averaging exponent from the sampling rate when the
 * current value differs. Several acquisition properties are fixed and hidden: the BinningRate
 * setter does nothing, bAcquireSettleTimeData is always false and Repeat is always 1. The settle
 * time defaults to 10 s and is also reported as the total step time. The start command sends
 * nothing, and the stop command only turns off data streaming.
 */
using System;
using System.Collections.Generic;

using System.Text;
using System.ComponentModel;

using NORRELIXInstrumentPool;
using System.Windows.Forms;

using ECUtilLib;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace DorviDor
{
    [Serializable]
    public class ECSetupRun : ECBuiltinExpt, ISetup
    {

        public ECSetupRun(): base()
        {
            _title = "EC301 Setup";
            // This goes through the SettleTime setter, so UpdateParameters also runs during
            // construction.
            SettleTime = new TimeObservable(10, TimeUnits.sec);
        }

        protected ECSetupRun(SerializationInfo info, StreamingContext context) :
        base(info, context)
        {
        }

 
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }

        public override String ToString()
        {
            return "ECSetup Run";
        }
        #region Observables
        [Category("General")]
        [Description("The title of the current step.")]
        public override string Title
        {
            get { return _title; }
            // Besides storing the title, the setter refreshes the parent control so the new title
            // is shown.
            set { _title = value; UpdateParentControl(this); }
        }
        #endregion

        #region Attributes

        [Category("EC Parameters")]
        [RefreshProperties(RefreshProperties.All)]
        [Description("The time interval in which a data point will be processed by the program. Its value is always the integer multiple of the value of the sampling rate")]
        [Browsable(false)]
        public override TimeObservable BinningRate
        {
            get { return _binningRate; }
            // Assignments are discarded, so the binning rate stays whatever _binningRate already
            // holds.
            set { }
        }

        [Category("Acquisition Parameters")]
        [Description("Display plot data during the settle time")]
        [DisplayName("Acquire settle data")]
        [Browsable(false)]
        public override bool bAcquireSettleTimeData
        {
            // Always reports false, and the setter ignores any value.
            get { return false; }
            set { }
        }

        /// <summary>
        /// This is the sampling rate for the instrument
        /// </summary>
        [Browsable(false)]
        public override TimeObservable SamplingRate
        {
            get
            {
                return _samplingRate;
            }
            set
            {
                _samplingRate = value;
            }
        }

        [Category("General")]
        [Description("Number of times to repeat this experiment")]
        [Browsable(false)]
        public override Int32 Repeat
        {
            // Fixed at one run; assigned values are dropped.
            get { return 1; }
            set { }
        }

        /// <summary>
        /// This is the settle time for the instrument, the value in seconds
        /// </summary>
        [Category("EC Parameters")]
        [RefreshProperties(RefreshProperties.All)]
        [DisplayName("T1")]
        [Description("User defined duration of the experiment ")]
        [Browsable(false)]
        public override TimeObservable SettleTime
        {
            get
            {
                return _settle;
            }
            set
            {
                _settle = value;
                // Called after the new value is stored, so UpdateParameters sees the updated
                // settle time.
                UpdateParameters();
            }
        }

        [ReadOnly(true)]
        [Category("EC Parameters")]
        [RefreshProperties(RefreshProperties.All)]
        [Description("Time duration of this experiment")]
        [Browsable(false)]
        public override TimeObservable Duration
        {
            get
            {
                return _duration;
            }
            set
            {
                // In burst mode the value is capped at _burstModeDuration, with both compared in
                // microseconds. For example, 5 s against a 2 s burst limit gives the burst
                // duration, while 1 s is kept as given.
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

        public override TimeObservable GetTotalStepTime()
        {
            // Builds a new observable in seconds from the settle time, so the total step time
            // equals T1.
            return new TimeObservable(_settle.getValue(TimeUnits.sec), TimeUnits.sec);
        }
        #endregion 
        #region Operations
        /// <summary>
        /// No command is sent to start this step.
        /// </summary>
        protected override void SendStartExptCommand(LabInstrument instrument)
        {
        }

        protected override void SendStopExptCommand(LabInstrument instrument)
        {
            // Stopping turns off the instrument's data streaming.
            instrument.DataStreaming = false;
        }

        /// <summary>
        /// Returns without doing anything when the list is null, when it contains no ECInstrument,
        /// or when that instrument has no active link. base.Run runs only after all three checks
        /// pass.
        /// </summary>
        protected override void  Run(List<LabInstrument> instrumentList, LabControl parentCtl, BackgroundWorker worker)
        {
            try
            {
                if (instrumentList == null)
                    return;

                ECInstrument ecInst = null;

                // The first ECInstrument found is used, and any later ones are ignored.
                foreach (ILabInstrument inst in instrumentList)
                {
                    if (inst is ECInstrument)
                    {
                        ecInst = (ECInstrument)inst;
                        break;
                    }
                }

                if (ecInst == null)
                    return;

                ComLink comLink = ecInst.ActiveLink;
                if (comLink == null)
                    return;
                base.Run(instrumentList, parentCtl, worker);

                int bufferSize = 10000;
                byte[] buffer = new byte[bufferSize];
                StringBuilder sb = new StringBuilder();

                // The averaging count is a quarter of the sampling period in microseconds, with
                // the fraction truncated. For example, 1024 µs gives 256.
                _average = (int)(_samplingRate.getValue(TimeUnits.usec) * 0.25);

                // After streaming is stopped, the link is read in 10000-byte chunks, with 1000
                // passed as the timeout, until a read returns 0. ClearBuffer then drops anything
                // left over.
                comLink.Write(RemoteCommands.STOPBINARYDATA, true);
                int read = 0, remove = 0;

                while (true)
                {
                    read = comLink.ReadBytes(bufferSize, buffer, 1000);
                    if (read == 0)
                        break;
                    remove += read;
                }
                comLink.ClearBuffer(); // clear any data remaining data

                int currentAverage = 0;
                bool averageMatches = false;
                if (ecInst.GetAveraging(out currentAverage))
                {
                    // The instrument's averaging counts as matching only when 2 raised to its
                    // exponent equals _average exactly. For example, exponent 8 matches 256.
                    if (Math.Pow(2, currentAverage) == _average)
                        averageMatches = true;
                }
                // When the query fails or the value differs, the exponent form of _average is
                // sent, followed by a 2 s wait before continuing.
                if (!averageMatches)
                {
                    comLink.Write("avgexp " + DataAverageInExponent(_average).ToString() + RemoteCommands.TERMINATOR, true);
                    System.Threading.Thread.Sleep(2000);
                }


                #region Set Data Tag
                // Resets the elapsed time to zero before the data tag is taken.
                _elapsedTime.Value = 0;
                _elapsedTime.Value = 0;
                GetTotalStepTime();
                LabObservable ob = (LabObservable)_elapsedTime.Clone();
                #endregion Set Data Tag
            }
            catch (Exception ex)
            {
                // Any exception in the sequence is shown as an error message box and not rethrown.
                Utils.Message(ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// This step registers no observables.
        /// </summary>
        public override void RegisterObservables(LabProject project)
        {

        }

        public override void UnregisterObservables(LabProject project)
        {
            // Unregistering clears the observables kept by the base class.
            base.ClearObservables();
        }
        #endregion
    }
}
