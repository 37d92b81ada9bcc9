/*
 * Runs an instrument's field calibration by sending query commands and treating a reply of 0 as
 * success. OpenCalSession and CloseCalSession bracket a session under a writer lock and a shared
 * open flag. Opening saves the current feedback type and enables diagnostic mode; closing leaves
 * diagnostic mode and restores that feedback type. The step count, loop counts and per-step begin,
 * loop and end queries all go through the instrument cast from _instrument, and none of them check
 * the open flag.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace DorviDor
{
    public class EC301CalibrationTool : NORRELIXInstrumentPool.LabCalibrationTool
    {
        ReaderWriterLock rwLock = new ReaderWriterLock();
        /// <summary>
        /// Feedback type saved by OpenCalSession and restored by CloseCalSession. It stays eUnknown
        /// until a session has been opened.
        /// </summary>
        eFeedbackType FeedbackType = eFeedbackType.eUnknown;
        private Boolean bSessionOpen = false;
        /// <summary>
        /// Returns false without doing anything, as StopCalibration does. Instrument commands are
        /// sent only by the session and step methods below.
        /// </summary>
        public override bool StartCalibration()
        {
           
            return false;
        }

        public override bool StopCalibration()
        {

            return false;
        }

        public override void SetParameters(object param)
        {
            //no op
        }

        /// <summary>
        /// Waits without timeout; one thread at a time opens or closes the session. Every path that
        /// calls Lock must call Unlock, which is why each return in Open/CloseCalSession releases
        /// first.
        /// </summary>
        private void Lock()
        {
            rwLock.AcquireWriterLock(-1);
        }

        private void Unlock()
        {
            rwLock.ReleaseWriterLock();
        }

        /// <summary>
        /// Always reports success without contacting the instrument. The overload that takes loop
        /// indices is the one that sends a command.
        /// </summary>
        public override bool RunStep(int i)
        {
            return true;
        }

        /// <summary>
        /// Sends the begin query for nStep. It returns true only when the query succeeds and the
        /// instrument replies 0, and false on a failed query or any other reply; EndLoop follows
        /// the same rule.
        /// </summary>
        public bool BeginLoop(int nStep)
        {
            ECInstrument eCInstrument = (ECInstrument)_instrument;   
            int nVal = 0;
            if (eCInstrument.HelperQueryState(FieldCalCommands.FCBEG(nStep), out nVal) == true)
            {
                if (nVal == 0)
                {
                    return true;
                }                
            }
            return false;
        }

        public bool EndLoop( int nStep)
        {
            ECInstrument eCInstrument = (ECInstrument)_instrument;
            int nVal = 0;
            if (eCInstrument.HelperQueryState(FieldCalCommands.FCEND(nStep), out nVal) == true)
            {
                if (nVal == 0)
                {
                    return true;
                }
            }
            return false;
        }

        public bool RunStep(int nStep, int nOuterLoop, int nInLoop)
        {
            ECInstrument eCInstrument = (ECInstrument)_instrument;
            int nVal = 0;


            // Timeout for a single loop query: 3000*60*60 = 10,800,000, in whatever units
            // HelperQueryState takes. Only this query passes one; the others use the overload
            // without a timeout.
            int nBigTimeOut = 3000 * 60 * 60;

            if (eCInstrument.HelperQueryState(FieldCalCommands.FCLOP(nStep, nOuterLoop, nInLoop), out nVal, nBigTimeOut) == true)
            {
                if (nVal == 0)
                {
                    return true;
                }
            }
            return false;
        }
        public override int GetTotalCalibrationStepsCount()
        {
            try
            {
                int nTotalStepsCount = GetCalibrationStepsCount();
                int iTotal = 0;
                for (int i = 0; i < nTotalStepsCount; i++)
                {
                    int nOuterLoops = GetNumberOfOuterLoops(i);
                    int nInnerLoops = GetNumberOfInnerLoops(i);
                    // Each step adds the absolute product of its loop counts: steps with 3x4 and
                    // 2x5 loops give 12 + 10 = 22. A failed count query yields 0, so that step
                    // adds nothing, and any exception makes the total -1.
                    iTotal += Math.Abs(nOuterLoops * nInnerLoops);
                }

                return iTotal;
            }
            catch (Exception)
            {
                return -1;
            }
        }
        /// <summary>
        /// Returns the instrument's outer loop count for nStep, or 0 when the query fails.
        /// GetNumberOfInnerLoops does the same for inner loops.
        /// </summary>
        public int GetNumberOfOuterLoops(int nStep)
        {
            ECInstrument eCInstrument = (ECInstrument)_instrument;
            int nOutVal = 0;
            if(eCInstrument.HelperQueryState(FieldCalCommands.FCLPO(nStep), out nOutVal))
            {
               return nOutVal;
            }
            return 0;
        }

        public int GetNumberOfInnerLoops(int nStep)
        {
            ECInstrument eCInstrument = (ECInstrument)_instrument;
            int nOutVal = 0;
            if(eCInstrument.HelperQueryState(FieldCalCommands.FCLPI(nStep), out nOutVal))
            {
               return nOutVal;
            }
            return 0;
        }

        public override int GetCalibrationStepsCount()
        {
            ECInstrument eCInstrument = (ECInstrument)_instrument;
            // A missing or disconnected instrument reads as zero steps, which also makes
            // GetTotalCalibrationStepsCount return 0.
            if (eCInstrument == null || eCInstrument.IsConnected() == false)
            {
                return 0;
            }

            try
            {
                int nRespCode = 0;

                string sCmd = RemoteCommands.MakeQuery( FieldCalCommands.FCCSTP);

                if (eCInstrument.HelperQueryState(sCmd, out nRespCode) == true)
                {
                    return nRespCode;
                }
                return 0;
            }
            catch (Exception)
            {
                return 0;
            }

        }

        public override bool OpenCalSession()
        {
            // The lock is held until each return below. An already open session returns true at
            // once without sending anything.
            Lock();
            if (bSessionOpen == true)
            {
                Unlock();
                return true;
            }


            ECInstrument eCInstrument = (ECInstrument)_instrument;
            if (eCInstrument == null || eCInstrument.IsConnected() == false)
            {
                Unlock();
                return false;
            }
            try
            {
                int nRespCode = -1;

                //first check which instrument mode we are in and try to start calibration in EC mode;
                if (eCInstrument.QueryECMode() == false)
                {
                    Unlock();
                    return false;
                }

                //save feedback type so we can return to it at the end of calibration
                FeedbackType = eCInstrument.InstrumentSettings.ControlLoopSettings.feedbacktype;

                //start diag mode
                if (eCInstrument.RunCommand(RemoteCommands.DIAGMD(1)) == false)
                {
                    Unlock();
                    return false;
                }

                //start calibration session
                bool bOk = eCInstrument.HelperQueryState(RemoteCommands.MakeQuery(FieldCalCommands.FCOPN), out nRespCode);
                

                // Only a successful query with reply 0 marks the session open. Otherwise it
                // returns false with the flag still clear, so a later call runs the whole sequence
                // again.
                if (bOk == true && nRespCode == 0)
                {
                    bSessionOpen = true;
                    Unlock();
                    return true;
                }
                Unlock();
                return false;
            }
            catch (Exception)
            {
                Unlock();
                return false;
            }

        }
        public override bool CloseCalSession()
        {
            // Closing a session that isn't open succeeds without contacting the instrument.
            Lock();
            if (bSessionOpen == false)
            {
                Unlock();
                return true;
            }
            ECInstrument eCInstrument = (ECInstrument)_instrument;
            if (eCInstrument == null || eCInstrument.IsConnected() == false)
            {
                Unlock();
                return false;
            }
            try
            {
                int nRespCode = -1;

                bool bOk = eCInstrument.HelperQueryState(RemoteCommands.MakeQuery(FieldCalCommands.FCCLO), out nRespCode);

                // The close succeeds only when the instrument replies 0; the session is over
                // either way, so a later OpenCalSession opens a new one.
                bOk = bOk == true && nRespCode == 0;
                bSessionOpen = false;

                // Leaving diagnostic mode is attempted even when the close query failed, and a
                // failure here only turns the result false. Afterwards the feedback type saved at
                // open is re-applied unless it was eCalibrate, and the outcome of that call is
                // ignored.
                if (eCInstrument.RunCommand(RemoteCommands.DIAGMD(0)) == false)
                {
                    bOk = false;
                }
                
                //restore previous feedback type
                if ( FeedbackType != eFeedbackType.eCalibrate)
                    eCInstrument.SetECMode(FeedbackType);

                Unlock();
                return bOk;
            }
            catch (Exception)
            {
                // An exception from the close query leaves the session flagged open, so a retry
                // sends the close again. An exception after the flag was cleared leaves the
                // session closed.
                Unlock();
                return false;
            }

        }
    }
}
