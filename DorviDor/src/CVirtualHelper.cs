/*
 * Replays a precomputed list of time stamps as a simulated instrument run, feeding data blobs to a
 * BackgroundWorker at the pace of the wall clock. Run blocks its calling thread on two events.
 * Meanwhile a 500 ms System.Timers.Timer calls _timer_Elapsed on a pool thread, which builds one
 * LabDataBlob for each stamp that has come due and appends it to _points. The producer sets
 * DataEvent after adding points and StopEvent when playback ends. Run drains _points under the
 * same buffer lock and hands a copy to ReportProgress, so _pointIndex, _points and Stop are shared
 * by both threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NORRELIXInstrumentPool;
using System.Threading;
using System.ComponentModel;
using System.Timers;
using System.Windows.Forms;

namespace DorviDor
{
    public class CVirtualHelper
    {
        /// <summary>
        /// Caps how many blobs one pass of the elapsed handler adds before it releases the buffer
        /// lock; a larger backlog is split over several passes.
        /// </summary>
        int _bufferSize = 1024;
        private System.Timers.Timer _timer = new System.Timers.Timer();
        /// <summary>
        /// Index of the next stamp to emit. It persists across ticks so each stamp is sent once,
        /// and Run resets it to zero.
        /// </summary>
        private int _pointIndex = 0;
        private DateTime _startTime;
        protected System.Threading.ReaderWriterLock rwLock = new System.Threading.ReaderWriterLock();
        private ManualResetEvent StopEvent = new ManualResetEvent(false);
        private ManualResetEvent DataEvent = new ManualResetEvent(false);
        private WaitHandle[] waitHandles;

        /// <summary>
        /// Held for the whole body of the elapsed handler, so overlapping timer callbacks on pool
        /// threads run one after another instead of advancing _pointIndex together.
        /// </summary>
        protected System.Threading.ReaderWriterLock rwLock1 = new System.Threading.ReaderWriterLock();


        private List<LabObservable> timeStampList;
        private List<LabDataBlob> _points;
        private TimeObservable expTime;

        private bool _stop;

        public CVirtualHelper()
        {
            // The order matters: WaitAny in Run treats index 0 as new data and index 1 as the stop
            // signal.
            waitHandles = new WaitHandle[]{ DataEvent, StopEvent};
            _points = new List<LabDataBlob>();
        }

        public void LockBuffer()
        {
            rwLock.AcquireWriterLock(-1);
        }

        public void UnlockBuffer()
        {
            rwLock.ReleaseWriterLock();
        }

        public bool Stop
        {
            set
            {
                _stop = value;
            }
            get
            {
                return _stop;
            }
        }

        public void LockTimer()
        {
            rwLock1.AcquireWriterLock(-1);
        }

        public void UnlockTimer()
        {
            rwLock1.ReleaseWriterLock();
        }

        public bool Run(ECInstrument instrument, BackgroundWorker worker, LabAction action)
        {

            // Only atomic steps carry a time stamp list; any other action returns false before the
            // timer is touched.
            LabAtomicStep actionstep = action as LabAtomicStep;
            if (null == actionstep)
                return false;


            timeStampList = actionstep.getTimeStampList();

            _pointIndex = 0;
            int interval = 500;
            List<LabDataBlob> _managedplot = new List<LabDataBlob>();
            ElapsedEventHandler timerEvent = new ElapsedEventHandler(
                        (object sender, ElapsedEventArgs e) =>
                {
                    _timer_Elapsed(sender, e, worker, action);
                });

            // predict how many data that test should have
            if (timeStampList.Count == 0)
            {
                // With an empty list the end time comes from the total step time, but the elapsed
                // handler then stops on its first tick because _pointIndex 0 is not below a count
                // of 0.
                expTime = action.GetTotalStepTime();
            }
            else
            {
                expTime = (TimeObservable)timeStampList[timeStampList.Count - 1];
            }


            _startTime = DateTime.Now;
            // The handler is attached for this run only and detached at the end, so repeated runs
            // do not stack handlers on the shared timer.
            this._timer.Elapsed += timerEvent;
            this._timer.Interval = interval;
            // Clearing both events first keeps a signal left over from an earlier run from ending
            // or waking this one at once.
            StopEvent.Reset();
            DataEvent.Reset();
            _timer.Enabled = true;
            _timer.Start();
            Stop = false;
            while (!Stop)
            {
                // When both events are set, WaitAny reports the lower index, so pending data is
                // drained before the stop signal is taken on a later pass.
                int i = WaitHandle.WaitAny(waitHandles);
                if (i == 1)
                {
                    _timer.Stop();
                    _timer.Enabled = false;
                    break;
                }
                LockBuffer();
                if (null != _points && _points.Count > 0)
                {
                    _managedplot.Clear();
                    _managedplot.AddRange(_points);
                    _points.Clear();
                    // The reset happens while the lock is still held, so a producer that adds
                    // points afterwards sets the event again and no batch goes unsignalled.
                    DataEvent.Reset();
                    UnlockBuffer();
                    // ToArray gives the worker its own array, so clearing _managedplot on the next
                    // pass does not change what was reported.
                    worker.ReportProgress(0, _managedplot.ToArray());
                }
                else
                    UnlockBuffer();
            }

            if (_timer.Enabled == true)
                _timer.Enabled = false;
            this._timer.Elapsed -= timerEvent;
            return true;
        }

        //--------
        // Start a timer to pass the data down
        //--------

        private void _timer_Elapsed(object sender,
                                ElapsedEventArgs e,
                                BackgroundWorker _worker,
                                LabAction action)
        {

            // Any one of these conditions ends playback: the timer is disabled, the points are
            // exhausted, or the next stamp lies past the expected end time. Comparison is in
            // microseconds.
            LockTimer();
            LabAtomicStep step = action as LabAtomicStep;
            if (!_timer.Enabled 
                || _pointIndex >= timeStampList.Count() 
                || timeStampList[_pointIndex].getValue(TimeUnits.usec) > expTime.getValue(TimeUnits.usec))
            {
                Stop = true;
                StopEvent.Set();
                _timer.Stop();
                UnlockTimer();
                return;
            }

            if (Stop)
            {
                _timer.Stop();
                StopEvent.Set();
                UnlockTimer();
                return;
            }
            if (_worker.CancellationPending)
            {
                Stop = true;
                StopEvent.Set();
                _timer.Stop();
                UnlockTimer();
                return;
            }

            // Elapsed wall-clock time since Run started, truncated to whole milliseconds. For
            // example, 1250.7 ms becomes 1250, and every stamp below 1250 ms is then due.
            TimeSpan ts = DateTime.Now.Subtract(_startTime);

            int millisec = (int)(ts.TotalMilliseconds);

            // record sent
            bool needSend = true;
            
            // timer breaks data into 1024 pieces AND waiting for all data
            // TIMER goes forward regardless
            while (needSend)
            {
                LockBuffer();
                int sendCount = 0;

                // assemble datablob using new data reading
                List<ObservableInfo> _info = action.getObservableInfoList();
                List<ObservableInfo> newInfo = new List<ObservableInfo>();

                ObservableInfo timeInfo = action.GetObservableInfo(ObservableTag.T);

                foreach (var item in _info)
                {
                    // Only observables in the UserSelectable state are computed per point; the
                    // time stamp itself is added to each blob separately.
                    if (item.ActiveState == ObservableState.UserSelectable)
                        newInfo.Add(item);
                }



                if (timeStampList != null)
                {
                    // Emits stamps in order while they are due and under the per-pass cap. For
                    // example, with 2500 stamps due, the passes add 1024, 1024 and 452 blobs and
                    // release the lock between passes.
                    for (; _pointIndex < timeStampList.Count
                        && timeStampList[_pointIndex].getValue(TimeUnits.msec) < millisec
                        && sendCount < _bufferSize; sendCount++)
                    {

                        // get informations from my cache
                        LabDataBlob data = new LabDataBlob();
                        data.AddObservable(timeStampList[_pointIndex]);

                        foreach (var item in newInfo)
                        {
                            // The step derives each observable's value from the stamp and its
                            // index; a null result leaves that observable out of the blob.
                            LabObservable observable = step.GetObservable(timeInfo, item, timeStampList[_pointIndex],_pointIndex);
                            if (null != observable)
                                data.AddObservable(observable);
                        }

                        _points.Add(data);
                        _pointIndex++;
                    }

                    if (_points.Count > 0)
                        DataEvent.Set();
                }


                // Passes repeat until every stamp is used or the next stamp is not yet due, so a
                // backlog above the cap keeps the loop going.
                if (_pointIndex >= timeStampList.Count
                    || timeStampList[_pointIndex].getValue(TimeUnits.msec) >= millisec)
                {
                    needSend = false;
                }
                UnlockBuffer();
            }

            UnlockTimer();
        }
    }

  
}
