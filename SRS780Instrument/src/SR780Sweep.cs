/*
 * Runs a swept-sine impedance measurement on an SR780 and streams the points to the caller. Run
 * builds the frequency table, starts the sweep, then waits while a 2 s timer polls the instrument
 * on a pool thread. Each tick asks how far the sweep has got, reads the newly finished points, and
 * hands them over through a locked list and DataEvent. Run turns each batch into data blobs and
 * reports them through the BackgroundWorker. It stops when the last point has been read or
 * cancellation sets StopEvent. The frequency index, the point buffer and the timer state are
 * shared between the two threads and each has its own lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NORRELIXInstrumentPool;
using System.ComponentModel;
using ECUtilLib;
using System.Timers;
using System.Threading;
using System.Diagnostics;
using System.Globalization;

namespace SRS780Instrument
{
    [Serializable]
    public class SR780Sweep : SR780Step
    {
        /// <summary>
        /// Selects how AcquireData reads. eFirst sends one query per point, and eSecond sends one
        /// query for the whole buffer.
        /// </summary>
        private enum eStrategy { eFirst = 1, eSecond = 2 };

        private SR780Instrument instrument = null;
        /// <summary>
        /// Handoff buffer between threads: the timer thread appends to it under LockBuffer, and Run
        /// drains it under the same lock.
        /// </summary>
        private List<SR780DataPoint> m_pointList = new List<SR780DataPoint>();

        /// <summary>
        /// Highest point index the instrument reports as finished. A value of -1 means none yet, or
        /// that the last reply did not parse.
        /// </summary>
        int latestMeasuredIndex = -1;
        Mutex gm   = null;
        DateTime _startTime;
        Stopwatch _stopWatch = new Stopwatch();
        double latestSamplingTime = 0;
        /// <summary>
        /// Next freqTable index to read. AcquireData advances it under LockIndex.
        /// </summary>
        int currentFrequencyIndex = 0;
        /// <summary>
        /// One frequency per sweep point, nTotalNumber entries. A point's Frequency is taken from
        /// this table, not from the instrument reply.
        /// </summary>
        List<double> freqTable = new List<double>();
        List<string> debugDumpString = new List<string>();
        int nTotalNumber = 1;
        bool bSweepFirst = true;   // if this is the first time then you want to sleep if no new data is ready

        bool m_boolStop = false;

        /// <summary>
        /// Values from the most recent reply, overwritten by every parse.
        /// </summary>
        double ZI = 0;
        double ZR = 0;
        double Z = 0;
        double Phase = 0;

        private double Frequency = -1;

        //version 2
        System.Timers.Timer _timer = null;  // quickly process incoming data and temporariy store them in m_pointList
        /// <summary>
        /// The order in waitHandles matters: WaitAny in Run returns 0 for DataEvent and 1 for
        /// StopEvent. When both are set it returns the lower index, 0.
        /// </summary>
        ManualResetEvent StopEvent = new ManualResetEvent(false);
        ManualResetEvent DataEvent = new ManualResetEvent(false);
        WaitHandle[] waitHandles = null;
        System.Timers.ElapsedEventHandler timerHandler = null;

        /// <summary>
        /// Four independent locks, each taken only as a writer lock with no timeout (-1). rwLock
        /// guards m_pointList, rwLock1 serialises timer ticks, and rwLock3 guards the frequency
        /// index. A thread already holding a writer lock may take the same lock again.
        /// </summary>
        protected System.Threading.ReaderWriterLock rwLock = new System.Threading.ReaderWriterLock();
        protected System.Threading.ReaderWriterLock rwLock1 = new System.Threading.ReaderWriterLock();
        protected System.Threading.ReaderWriterLock rwLock2 = new System.Threading.ReaderWriterLock();
        protected System.Threading.ReaderWriterLock rwLock3 = new System.Threading.ReaderWriterLock();

        protected void LockBuffer() //exclusive lock
        {
            rwLock.AcquireWriterLock(-1);
        }

        protected void UnlockBuffer() // release lock
        {
            rwLock.ReleaseWriterLock();
        }

        protected void LockTimer() //exclusive lock
        {
            rwLock1.AcquireWriterLock(-1);
        }

        protected void UnlockTimer() // release lock
        {
            rwLock1.ReleaseWriterLock();
        }

        protected void LockAcquire() //exclusive lock
        {
            rwLock2.AcquireWriterLock(-1);
        }

        protected void UnlockAcquire() // release lock
        {
            rwLock2.ReleaseWriterLock();
        }

        protected void LockIndex() //exclusive lock
        {
            rwLock3.AcquireWriterLock(-1);
        }

        protected void UnlockIndex() // release lock
        {
            rwLock3.ReleaseWriterLock();
        }

        /// <summary>
        /// GetTotalMeasurementTime treats each fixed settle or integration time as a lower bound
        /// against the cycle-based time at the current frequency. Browsable(false) keeps these
        /// settings out of the property grid.
        /// </summary>
        private TimeObservable _sweptSineSettleTime = new TimeObservable(7.8125, TimeUnits.msec);
        [Category("Swept Sine Parameters")]
        [Description("Swept Sine Settle Time")]
        [Browsable(false)]
        [DisplayName("Swept Sine Settle Time")]
        [RefreshProperties(RefreshProperties.All)]
        public TimeObservable SweptSineSettleTime
        {
            get { return _sweptSineSettleTime; }
            set
            {
                _sweptSineSettleTime = value;
            }
        }

        private int _sweptSineSettleCycles = 1;
        [Browsable(false)]
        [Description("Swept Sine Settle Cycles")]
        [Category("Swept Sine Parameters")]
        [DisplayName("Swept Sine Settle Cycles")]
        [RefreshProperties(RefreshProperties.All)]
        public int SweptSineSettleCycles
        {
            get { return _sweptSineSettleCycles; }
            set
            {
                _sweptSineSettleCycles = value;
            }
        }

        private TimeObservable _sweptSineIntegrationTime = new TimeObservable(15.625, TimeUnits.msec);
        [Browsable(false)]
        [DisplayName("Swept Sine Integration Time")]
        [RefreshProperties(RefreshProperties.All)]
        [Description("Swept Sine Integration Time")]
        [Category("Swept Sine Parameters")]
        public TimeObservable SweptSineIntegrationTime
        {
            get { return _sweptSineIntegrationTime; }
            set
            {
                _sweptSineIntegrationTime = value;
            }
        }
        private int _sweptSineIntegrationCycles = 10;
        [Browsable(false)]
        [RefreshProperties(RefreshProperties.All)]
        [Description("Swept Sine Integration Cycles")]
        [Category("Swept Sine Parameters")]
        [DisplayName("Swept Sine Integration Cycles")]
        public int SweptSineIntegrationCycles
        {
            get { return _sweptSineIntegrationCycles; }
            set
            {
                _sweptSineIntegrationCycles = value;
            }
        }

        public SR780Sweep()
        {
            _title = "EIS experiment with SR780";
            CommonInit();
        }

        /// <summary>
        /// Both constructors call CommonInit, so the timer and wait handles exist whether the step
        /// is created new or deserialized.
        /// </summary>
        protected SR780Sweep(System.Runtime.Serialization.SerializationInfo info,
                 System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
            CommonInit();
        }

        #region Serialization

        /// <summary>
        /// Only base data is written, so after deserialization the swept-sine settings and the run
        /// state take their field defaults.
        /// </summary>
        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info,
                                           System.Runtime.Serialization.StreamingContext context)
        {
            base.GetObjectData(info, context);
        }

        #endregion

        #region Project Management

        public override void RegisterObservables(LabProject project)
        {
        }

        #endregion

        #region Implementation of LabAction

        /// <summary>
        /// base.CommonInit runs first. A new timer is created on every call, and the handle array
        /// is built with DataEvent ahead of StopEvent.
        /// </summary>
        protected void CommonInit()
        {
            base.CommonInit();

            _timer = new System.Timers.Timer();
            waitHandles = new WaitHandle[] { DataEvent, StopEvent };
            _shortName = "sweep run";
        }

        /// <summary>
        /// All commands go out as one delimited string in a single SendAll. STRT is included only
        /// in Single repeat mode. The returned result is always true.
        /// </summary>
        bool SendStartCommand(LabInstrument instrument)
        {
            bool result = true;
            StringBuilder cmdBuilder = new StringBuilder();

            cmdBuilder.Append("MGRP 2,2");
            cmdBuilder.Append( RemoteCommands.DELIMITER );
            cmdBuilder.Append("OUTX 1");
            cmdBuilder.Append(RemoteCommands.DELIMITER);
            if (InstrumentSettings.RepeatMode1 == SR780Instrument.RepeatMode.Single)
            {
                cmdBuilder.Append("STRT");
                cmdBuilder.Append(RemoteCommands.DELIMITER);
            }
            cmdBuilder.Append(RemoteCommands.TERMINATOR);

            SendAll(instrument, cmdBuilder.ToString(), true);
            return result;
        }


        protected override void Run(List<LabInstrument> instrumentList, LabControl parentCtl, System.ComponentModel.BackgroundWorker worker)
        {
            // The first SR780Instrument in the list is used. Without one, or when it is not
            // connected, Run returns at once.
            foreach (LabInstrument instr in instrumentList)
            {
                if (instr is SR780Instrument)
                {
                    instrument = (SR780Instrument)instr;
                    break;
                }
            }
            if (instrument == null || (!instrument.IsConnected()))
            {
                return;
            }

            
            ComLink aLink = instrument.ActiveLink;
            // A virtual link hands the whole run to VirtualRun.
            if (aLink is ECVirtualLink)
            {
                ECVirtualLink vLink = (ECVirtualLink)aLink;
                VirtualRun(vLink, instrumentList, parentCtl, worker);
                return;
             }

            InstrumentSettings.UpdateInstrument(instrument);

            currentFrequencyIndex = 0;
            latestMeasuredIndex = -1;
            bSweepFirst = true;

            nTotalNumber = instrument.InstrumentSettings.PointNumber;

            double startFreq = instrument.InstrumentSettings.FrequencyStart;
            double stopFreq = instrument.InstrumentSettings.FrequencyStop;

            freqTable.Clear();
            for (int i = 0; i < nTotalNumber; i++)
            {
                freqTable.Add(0);
            }

            // Logarithmic spacing multiplies by a constant factor. Start 10 Hz, stop 1000 Hz and 3
            // points give a factor of (1000/10)^(1/2) = 10, so the table is 10, 100, 1000 Hz.
            if (instrument.InstrumentSettings.FreqType == SR780Instrument.FrequencyType.Logarithmic)
            {
                double factor = Math.Pow((stopFreq / startFreq), 1.0 / ((double)(nTotalNumber - 1)));

                for (int i = 0; i < nTotalNumber; i++)
                {
                    freqTable[i] = startFreq * Math.Pow(factor, ((double)i));
                }
            }
            else
            {
                for (int i = 0; i < nTotalNumber; i++)
                {
                    // Linear spacing adds a fixed step. Start 0, stop 100 and 5 points give a step
                    // of 25, so the table is 0, 25, 50, 75, 100.
                    freqTable[i] = startFreq + i * ((stopFreq - startFreq) / ((double)(nTotalNumber - 1)));
                }
            }

            SendStartCommand(instrument);
            instrument.SendSettings();

            bSweepFirst = true;


            double SamplingTime = _samplingRate.getValue(TimeUnits.msec);
        
            if (aLink == null) return;

            // The timer polls every 2000 ms whatever the settle and integration times are.
            int msecPollInterval = 2000;

            _timer.Interval = msecPollInterval;

            Frequency = 0;
            ZR = 0;
            ZI = 0;
            Z = CalcAmplitude(ZR, ZI);

            m_boolStop = false;

            m_pointList.Clear();
            
            ClearData();
            debugDumpString.Clear();
            latestSamplingTime = 0;
            
            // Queried once before the timer starts. With bSweepFirst set, it restarts the
            // stopwatch and polls until index 0 appears or the first frequency's expected
            // measurement time has passed.
            QueryRecentMeasuredIndex(worker);
            // version 2 code
            SR780DataPoint[] pointArray = null;

            // The lambda passes the instrument and worker on to each tick. The delegate is kept in
            // a field so the same one can be removed from Elapsed at the end.
            timerHandler = (sender, e) => _timer_Elapsed(sender, e, instrument, worker);

            // StopEvent is reset before the timer starts, so a stop signalled in an earlier run
            // does not end this one at once.
            StopEvent.Reset();
            _startTime = DateTime.Now;
            _timer.Elapsed += timerHandler;
            _timer.Enabled = true;
            _timer.Start();

            List<LabDataBlob> points = new List<LabDataBlob>();

            while (!m_boolStop)
            {
                int index = WaitHandle.WaitAny(waitHandles);
                if (index == 1)
                {
                    _timer.Stop();
                    _timer.Enabled = false;
                    break;
                }

                // The list is copied and cleared, and DataEvent reset, while the lock is still
                // held. A point the timer adds right after the unlock therefore sets DataEvent
                // again and is not missed. Blob processing happens outside the lock.
                LockBuffer();
                
                if ( (m_pointList != null) && (m_pointList.Count > 0))
                {
                    pointArray = m_pointList.ToArray();
                    m_pointList.Clear();
                    DataEvent.Reset();
                    UnlockBuffer();

                    points.Clear();
                  
                    for (int i = 0; i < pointArray.Length; i++)
                    {
                        // Each point gets its own blob, filled by Processing. The whole batch is
                        // reported in one call with progress 0.
                        LabDataBlob aBlob = new LabDataBlob();
                        this.Processing(aBlob, pointArray[i]);
                        points.Add(aBlob);
                    }
                    
                    worker.ReportProgress(0, points.ToArray());
                }
                else
                {
                    UnlockBuffer();
                }
            }


            if (_timer.Enabled)
            {
                _timer.Enabled = false;
            }
            // The handler is detached because the timer is reused. Otherwise a later run would add
            // a second handler to the same timer.
            _timer.Elapsed -= timerHandler;
        }


        /// <summary>
        /// Reads every point from currentFrequencyIndex up to and including latestMeasuredIndex.
        /// Returns null on cancel, when nothing new has finished, or after a read timeout (that
        /// case also sleeps 5 s). An exception returns only the points read before it.
        /// </summary>
        private SR780DataPoint[] AcquireData(SR780Sweep.eStrategy strategy,
            double nElapsed, double SamplingTime, ComLink aLink, BackgroundWorker _worker)
        {

            // Cancellation sets StopEvent as well as m_boolStop, so Run wakes from WaitAny and
            // leaves its loop.
            if (_worker.CancellationPending)
            {
                m_boolStop = true;
                StopEvent.Set();
                return null;
            }
            
            List<SR780DataPoint> resultList = null;
            double totalTime = this.Duration.getValue(TimeUnits.usec);
            bool bFinished = false;

            


            try
            {
                // Past the last table index, or once stopped, there is nothing left to read.
                if (currentFrequencyIndex >= nTotalNumber || m_boolStop)
                {
                    bFinished = true;
                    nElapsed = totalTime;

                    return null;

                }

                // The instrument is asked again only when every point it last reported has already
                // been read.
                if (latestMeasuredIndex < currentFrequencyIndex)
                {
                    bool retB = QueryRecentMeasuredIndex(_worker);

                    if (!retB)
                    {
                        m_boolStop = true;
                        StopEvent.Set();
                        return null;
                    }


                    // Still nothing new, so this tick returns and the next tick tries again.
                    if (latestMeasuredIndex < currentFrequencyIndex)
                    {
                        return null;
                    }
                }
                
                int n;

                StringBuilder result = new StringBuilder();

                while ((!bFinished) && currentFrequencyIndex <= latestMeasuredIndex)
                {
                    using (CDummyDisposable dd = new CDummyDisposable())
                    {
                        List<SR780DataPoint> tempList = new List<SR780DataPoint>();

                        if (strategy == eStrategy.eFirst)
                        {
                            // eFirst reads one point per query, so N points cost N write/read
                            // pairs. A read returning zero characters is treated as a timeout.
                            aLink.Write("DSPY? 0," + currentFrequencyIndex + "\r", true);
                            result.Clear();
                            n = aLink.ReadLine(ref result, 3000);
                            if (n == 0)
                            {
                                Thread.Sleep(5000);
                                return null;
                            }

                            // Reply fields are comma separated and parsed with the invariant
                            // culture, so '.' is the decimal point. For example "1.5,-0.2" gives
                            // ZR 1.5 and ZI -0.2. A single field leaves ZI at 0, and a field that
                            // does not parse throws into the catch below.
                            string[] sepString = result.ToString().Split(new char[] { ',' });
                            ZR = Convert.ToDouble(sepString[0], CultureInfo.InvariantCulture);
                            if (sepString.Length == 2)
                            {
                                ZI = Convert.ToDouble(sepString[1], CultureInfo.InvariantCulture);
                            }
                            else
                            {
                                ZI = 0;
                            }
                            if (resultList == null) { resultList = new List<SR780DataPoint>(); }
                            SR780DataPoint aPoint = new SR780DataPoint();
                            aPoint.Frequency = freqTable[currentFrequencyIndex];
                            aPoint.ZR = ZR;
                            aPoint.ZI = ZI;
                            aPoint.Z = CalcAmplitude(ZR, ZI);
                            aPoint.Phase = CalcPhase(ZR, ZI);
                            // Milliseconds since Run started, times 1000, gives microseconds. This
                            // is the unit Processing and SR780TimeObservable assume for Time.
                            double currentTime = DateTime.Now.Subtract(_startTime).TotalMilliseconds * 1000;
                            aPoint.Time = currentTime;
                         
                            resultList.Add(aPoint);


                            // The increment is made under LockIndex because
                            // QueryRecentMeasuredIndex and GetTotalMeasurementTime read the index
                            // under the same lock.
                            LockIndex();
                            currentFrequencyIndex++;
                            UnlockIndex();
                        }
                        else if (strategy == eStrategy.eSecond)
                        {
                            aLink.Write("DSPY? 0\r", true);
                            result.Clear();
                            n = aLink.ReadLine(ref result, 3000);
                            if (n == 0)
                            {
                                Thread.Sleep(5000);
                                return null;
                            }

                            // eSecond takes the whole buffer in one reply. Point i sits in fields
                            // 2i and 2i+1, so point 3 uses fields 6 and 7.
                            string[] sepString = result.ToString().Split(new char[] { ',' });

                            int nResults = (sepString.Length / 2);

                            if (resultList == null) { resultList = new List<SR780DataPoint>(); }
                            
                            for (int i = currentFrequencyIndex; i <= latestMeasuredIndex; i++)
                            {
                                ZR = Convert.ToDouble(sepString[i + i], CultureInfo.InvariantCulture);
                                ZI = Convert.ToDouble(sepString[i + i + 1], CultureInfo.InvariantCulture);

                                SR780DataPoint aPoint = new SR780DataPoint();
                                aPoint.Frequency = freqTable[currentFrequencyIndex];
                                aPoint.ZR = ZR;
                                aPoint.ZI = ZI;
                                aPoint.Z = CalcAmplitude(ZR, ZI);
                                aPoint.Phase = CalcPhase(ZR, ZI);
                                aPoint.Time = nElapsed;
                                resultList.Add(aPoint);
                            }
                           
                            LockIndex();
                            currentFrequencyIndex = latestMeasuredIndex;
                            UnlockIndex();
                            bFinished = true;
                        }
                    }
                }
            }
            catch (Exception)
            {
                ZR = 0;
                ZI = 0;
                Z = 0;
            }

            
            if (resultList != null)
            {
                return resultList.ToArray();
            }

            return null;

        }

        /// <summary>
        /// Estimates in ms how long the instrument needs at the current frequency. It adds the
        /// larger of the fixed settle time and settle cycles divided by frequency to the larger of
        /// the fixed integration time and integration cycles divided by frequency. At 10 Hz with
        /// the defaults: max(7.8125, 100) + max(15.625, 1000) = 1100 ms. At 1 kHz: 7.8125 + 15.625
        /// = 23.4375 ms. A frequency of 0 keeps only the fixed times.
        /// </summary>
        private double GetTotalMeasurementTime()
        {
            LockIndex();

           
            double totalTime;
            double settleTime     = _sweptSineSettleTime.getValue(TimeUnits.msec);
            double settleTimeCalc = 0;
            if (freqTable[currentFrequencyIndex] != 0)
            {
                 settleTimeCalc = (_sweptSineSettleCycles / freqTable[currentFrequencyIndex]) * 1000.0;
            }

            if (settleTime < settleTimeCalc)
            {
                settleTime = settleTimeCalc;
            }

            double integrationTime     = _sweptSineIntegrationTime.getValue(TimeUnits.msec);
            double integrationTimeCalc = 0;
            if (freqTable[currentFrequencyIndex] != 0)
            {
                integrationTimeCalc = (_sweptSineIntegrationCycles / freqTable[currentFrequencyIndex]) * 1000.0;
            }
            if (integrationTime < integrationTimeCalc)
            {
                integrationTime = integrationTimeCalc;
            }
            
            totalTime = settleTime + integrationTime;   // ms

            UnlockIndex();
    
            return totalTime;
                
        }

        /// <summary>
        /// Returns false only on cancellation. On the first sweep it keeps polling every 100 ms
        /// until the instrument reports index 0 or the computed measurement time runs out; after
        /// that, one query is enough. A reply that does not parse ends the polling too.
        /// </summary>
        private bool QueryRecentMeasuredIndex(BackgroundWorker _worker)
        {
            bool retB = true;

            bool bContinue = true;
            double totalTime = 0;

            // The wait budget is computed, and the stopwatch restarted, only while the first sweep
            // is pending.
            if (bSweepFirst)
            {
                totalTime = GetTotalMeasurementTime();
                _stopWatch.Restart();
            }

            while (bContinue)
            {
                // The index lock is held across the query and any 100 ms sleep, so other index
                // users wait for the whole iteration.
                LockIndex();
                if (_worker.CancellationPending)
                {
                    bContinue = false;
                    retB = false;
                }
                else
                {
                    string result = String.Empty;
                    instrument.QueryCommand("SSFR?\r", out result, 3000);
                    try
                    {
                        latestMeasuredIndex = Int32.Parse(result);

                        if (bSweepFirst && latestMeasuredIndex == 0)
                        {
                            bSweepFirst = false;
                            bContinue = false;
                        }
                        else if (bSweepFirst && latestMeasuredIndex != 0)
                        {
                            bContinue = true;
                            //  it seems the SR780 returns data in the time they measure at the that frequency
                            //  in the GUI easily chcek the time remaining and if it is lower than +/ - watch dog time then break from loop
                            if (_stopWatch.ElapsedMilliseconds > (long)totalTime)
                            {
                                bContinue = false;
                                bSweepFirst = false;
                            }
                            else
                            {
                                Thread.Sleep(100);
                            }
                        }
                        else
                        {
                            bContinue = false;
                        }

                    }
                    catch (Exception)
                    {
                        // A reply that does not parse is treated as nothing measured yet, and the
                        // next tick asks again.
                        latestMeasuredIndex = -1;
                        bContinue = false;
                    }
                }

                UnlockIndex();
            }

            return retB;
        }

        /// <summary>
        /// Runs on a pool thread on every timer tick. It reads new points, passes them to Run
        /// through m_pointList and DataEvent, and ends the sweep after the last index. LockTimer
        /// keeps overlapping ticks from running at the same time.
        /// </summary>
        private void _timer_Elapsed(object sender, ElapsedEventArgs e, SR780Instrument instrument, BackgroundWorker _worker)
        {
            if ( rwLock1.IsReaderLockHeld || (!_timer.Enabled)) return;

            
            LockTimer();

            // Enabled is checked again under the lock, since Run or an earlier tick may have
            // stopped the timer while this tick waited.
            if (!_timer.Enabled)
            {
                m_boolStop = true;
                UnlockTimer();
                return;
            }

            if (m_boolStop)
            {
                UnlockTimer();
                return;
            }

            if (_worker.CancellationPending)
            {
                m_boolStop = true;
                StopEvent.Set();
                UnlockTimer();
                return;
            }

            TimeSpan duration = new TimeSpan(); 

            DateTime now = DateTime.Now;
            duration = now.Subtract(_startTime);
            // The cast happens before the multiply, so 2500.7 ms becomes 2500 and then 2,500,000
            // microseconds.
            int nElapsed = (int)duration.TotalMilliseconds * 1000;

            // Ticks always read with eFirst. The sampling rate is passed in microseconds.
            SR780DataPoint[] pointArray = AcquireData(eStrategy.eFirst, nElapsed, _samplingRate.getValue(TimeUnits.usec), instrument.ActiveLink, _worker);
                        
            LockBuffer();
            // DataEvent is set only when points were actually added, so Run wakes only for real
            // data.
            if (pointArray != null)
            {
                m_pointList.AddRange(pointArray);
                DataEvent.Set();
            }
            UnlockBuffer();



            // Once the last point has been read, the sweep ends and StopEvent releases Run.
            if (currentFrequencyIndex >= nTotalNumber)
            {
                m_boolStop = true;

                _timer.Stop();
                _timer.Enabled = false;

                StopEvent.Set();
                UnlockTimer();
                return;
            }

            UnlockTimer();
        }

        #endregion

        

        public override void VirtualRun(ECVirtualLink virtLink, List<LabInstrument> instrumentList, LabControl parentCtl, System.ComponentModel.BackgroundWorker worker)
        {
            
        }
        /// <summary>
        /// Magnitude of the complex value: ZR 3 and ZI 4 give 5.
        /// </summary>
        public double CalcAmplitude(double ZR, double ZI)
        {
            return Math.Sqrt((ZR * ZR) + (ZI * ZI));
        }

        /// <summary>
        /// Angle of ZR + i·ZI in degrees, from Atan2, in the range -180 to 180. For example ZR 0
        /// and ZI 1 give 90, and ZR -1 and ZI 0 give 180.
        /// </summary>
        public double CalcPhase(double ZR, double ZI)
        {
            double pi = 4.0 * Math.Atan(1.0);

            double currentPhase = Math.Atan2(ZI, ZR);

            double dPhase = currentPhase * (360.0 / (2.0 * pi));

            return dPhase;
        }
    }
}
